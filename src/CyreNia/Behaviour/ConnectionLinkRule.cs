using CyreNia.Model;

namespace CyreNia.Behaviour
{
    /// <summary>
    /// Which axes and motors a drag may link: an axis without a motor and a motor without an axis.
    /// </summary>
    public static class ConnectionLinkRule
    {
        public static bool AxisIsFree(Axis axis)
        {
            return axis != null && !axis.HasConnectionInfo;
        }

        public static bool MotorIsFree(Connection connection)
        {
            return connection != null && !connection.HasAxis;
        }

        public static bool CanLink(Axis axis, Connection connection)
        {
            return AxisIsFree(axis) && MotorIsFree(connection);
        }
    }
}
