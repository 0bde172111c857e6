using System;

namespace CyreNia.Services
{
    /// <summary>What the update check remembers between runs.</summary>
    public interface IUpdateSettings
    {
        bool CheckAtStart { get; }
        DateTime? LastCheckUtc { get; set; }
        string Skipped { get; set; }
        string Announced { get; set; }
        void Save();
    }
}
