/*
 * The scripts that a game's author writes for the server part: the room spawns a ball for each
 * joining player, marks it with the player's id, gives the player its controller and answers the
 * greeting RPC; the ball is moved by a rigid body with a sphere collider, and by the controller.
 */
using System.Collections.Generic;
using VALSANO.Reactor;
using VALSANO.Reactor.Server;

namespace ServerScripts
{
    public static class Consts
    {
        public const uint OWNER = 0;
        public const uint GREET = 1;
        public const uint WELCOME = 2;
    }

    public class GameRoom : ksServerRoomScript
    {
        public override void Initialize()
        {
            Physics.Gravity = ksVector3.Zero;
            Room.OnPlayerJoin += PlayerJoin;
            Room.OnPlayerLeave += PlayerLeave;
        }

        private void PlayerJoin(ksIServerPlayer player)
        {
            ksIServerEntity ball = Room.SpawnEntity("Ball", new ksVector3(0f, 1f, 0f));
            ball.Properties[Consts.OWNER] = player.Id;
            ball.SetController(new BallController(), player);
        }

        private void PlayerLeave(ksIServerPlayer player)
        {
            foreach (ksIServerEntity entity in new List<ksIServerEntity>(Room.Entities))
            {
                if (entity.Properties[Consts.OWNER].UInt == player.Id)
                    entity.Destroy();
            }
        }

        [ksRPC(Consts.GREET)]
        private void Greet(ksIServerPlayer player, string name)
        {
            Room.CallRPC(player, Consts.WELCOME, "Welcome, " + name);
        }
    }

    public class Ball : ksServerEntityScript
    {
        public override void Initialize()
        {
            Scripts.Attach(new ksSphereCollider(0.5f));
            ksRigidBody body = new ksRigidBody();
            Scripts.Attach(body);
            body.Velocity = new ksVector3(1f, 0f, 0f);
        }
    }

    /// <summary>
    /// Moves the ball along X by the horizontal axis. The client runs it too, to predict its own
    /// ball before the server's frame arrives.
    /// </summary>
    public class BallController : ksPlayerController
    {
        public const uint HORIZONTAL = 0;

        public override uint Type { get { return 1; } }

        public override void RegisterInputs(ksInputRegistrar registrar)
        {
            registrar.RegisterAxes(HORIZONTAL);
        }

        public override void Initialize()
        {
            UseInputPrediction = true;
        }

        public override void Update()
        {
            Transform.Position += new ksVector3(2f * Input.GetAxis(HORIZONTAL) * Time.Delta, 0f, 0f);
        }
    }

    public class GamePlayer : ksServerPlayerScript
    {
        public override void Initialize()
        {
            Properties[Consts.OWNER] = Player.Id;
        }
    }
}
