namespace VALSANO.Reactor.Client.Adaptors
{
  // ============================================================================
  // You can extend ksPlayer to define your own type. Players are virtual, dynamically
  // sync'd objects in the room tha have authority communication as well as a data
  // component. At the complete end of the room update loop, all the players properties,
  // active state, shown state and authority state will match the server exactly since
  // they were sync'd from authoritative state. All other scripts attached to the player
  // will be updated using authority data validate by the server as the authority player.
  // ============================================================================
  public class ksPlayer : ksBasePlayer
  {
    // ========================================================================
    // PROPERTY: Room - *Internal Use Only
    // ========================================================================
    public ksRoom Room
    {
      get { return (ksRoom)BaseRoom; }
    }

    // ========================================================================
    // PROPERTY: Scripts - *Internal Use Only
    // ========================================================================
    public ksScriptList<ksPlayer, ksPlayerScript> Scripts
    {
      get { return m_scripts; }
    }

    private ksScriptList<ksPlayer, ksPlayerScript> m_scripts;

    // ========================================================================
    // CONSTRUCTOR
    // ========================================================================
    public ksPlayer(uint id) : base(id)
    {
      m_scripts = new ksScriptList<ksPlayer, ksPlayerScript>(this);
    }

    // ========================================================================
    // METHOD: InitializeScripts
    // ========================================================================
    protected internal override void InitializeScripts()
    {
      m_scripts.InitializeAll();
    }

    // ========================================================================
    // METHOD: Destroy
    // ========================================================================
    protected internal override void Destroy()
    {
      // Unlike ksEntity, a destroyed player is not returned to a pool here.
      m_scripts.DetachAll(false);
    }
  }
}
