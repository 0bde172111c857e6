using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CyreNia.Model;

namespace CyreNia.Services
{
    /// <summary>The motors found on the bus and the axes' links to them.</summary>
    public interface IConnectionService
    {
        /// <summary>The motors found.</summary>
        ObservableCollection<Connection> Connections { get; }

        /// <summary>Whether a search for motors is going on.</summary>
        bool IsSearching { get; }

        /// <summary>Whether the links are being moved between windows just now.</summary>
        bool IsRefilling { get; }

        /// <summary>What the last search found, in words.</summary>
        string SearchStatus { get; }

        /// <summary>Searches the bus for motors again.</summary>
        void Refresh();

        Task ConnectAllWithProgressAsync();

        Task ConnectWithProgressAsync(Axis axis);

        void Disconnect(Axis axis, bool byUser);

        void DisconnectAll();

        /// <summary>Links an axis to the motor with the serial number.</summary>
        void AddConnectionInfo(Axis axis, string serialNo);

        /// <summary>Unlinks an axis from its motor.</summary>
        void RemoveConnectionInfo(Axis axis);

        /// <summary>Unlinks a motor from its axis.</summary>
        void RemoveConnectionInfo(Connection connection);

        void Cleanup();
    }
}
