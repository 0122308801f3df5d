namespace VALSANO.Reactor.Server.PhysX
{
    /// <summary>
    /// Where the capsule controller touched something during a move; the bits match
    /// ksCharacterControllerCollisionFlags.
    /// </summary>
    public enum pxCCTMoveFlag : byte
    {
        NONE = 0,
        COLLISION_SIDES = 1,
        COLLISION_UP = 2,
        COLLISION_DOWN = 4
    }
}
