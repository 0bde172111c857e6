// Stand-in for the CoolMuscle motor library (a device; not the real library), written from the callers:
// what the numbers of a follow mean: positions to go to, or speeds to run at.
namespace CoolMuscle.Communication
{
    public enum FollowMode
    {
        Position,
        Speed
    }
}
