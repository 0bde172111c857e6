using CyreNia.Model;

namespace CyreNia.Helpers
{
    /// <summary>
    /// Whether an axis and a motor may be linked by dragging one onto the other: each only while it is linked to
    /// nothing else.
    /// </summary>
    public static class ConnectionLinkRule
    {
        public static bool CanLink(Axis axis, Connection connection)
        {
            return AxisIsFree(axis) && MotorIsFree(connection);
        }

        /// <summary>An axis not yet linked to a motor.</summary>
        public static bool AxisIsFree(Axis axis)
        {
            return axis != null && !axis.HasConnectionInfo;
        }

        /// <summary>A motor no axis is linked to.</summary>
        public static bool MotorIsFree(Connection connection)
        {
            return connection != null && !connection.HasAxis;
        }
    }
}
