namespace CyreNia
{
    /// <summary>What drawing the parts in until the mates hold changed, as the host logs and shows it.</summary>
    public sealed class MateAssembly
    {
        /// <summary>How far, in millimetres, the mates were from holding before, and after.</summary>
        public double BeforeMm { get; set; }
        public double AfterMm { get; set; }

        /// <summary>The farthest any part moved, in millimetres.</summary>
        public double MostMm { get; set; }

        /// <summary>The mates hold afterwards.</summary>
        public bool Holds { get; set; }

        public int PartsMoved { get; set; }
    }
}
