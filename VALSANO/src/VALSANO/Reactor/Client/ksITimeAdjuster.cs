namespace VALSANO.Reactor.Client
{
    public interface ksITimeAdjuster
    {
        void Initialize();
        void OnServerUpdate(float unscaledDeltaTime, ulong frameNum);
        float OnClientUpdate(float deltaTime, float unscaledDeltaTime);
    }
}
