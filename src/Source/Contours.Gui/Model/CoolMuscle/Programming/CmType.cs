namespace CyreNia.Programming
{
    /// <summary>
    /// The CoolMuscle series a program is compiled for, which decides the registers left free for
    /// its constants: N1-25 and R1-25 on a CM1, P1-200 on a CM2.
    /// </summary>
    public enum CmType
    {
        Cm1,
        Cm2
    }
}
