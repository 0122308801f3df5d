using System;
using System.Runtime.InteropServices;
using VALSANO.Reactor;
using VALSANO.Reactor.Server.PhysX;
using Xunit;

namespace VALSANO.Tests
{
    public class ServerPhysicsTests
    {
        [Fact]
        public void BodyFallsAndRaycastHitsTheBox()
        {
            pxPhysics.Initialize(null, 0, 1);
            pxScene scene = new pxScene();

            pxRigidStatic ground = new pxRigidStatic();
            pxShape box = new pxShape(new pxBox(new ksVector3(5, 0.5f, 5)), ksVector3.Zero, ksQuaternion.Identity);
            ground.AttachShape(box);
            scene.AddActor(ground);

            // The body's pose is written to its entity transform: a position, then a rotation.
            IntPtr transform = Marshal.AllocHGlobal(28);
            pxRigidDynamic body = new pxRigidDynamic();
            body.EntityTransform = transform;
            body.AttachShape(new pxShape(new pxSphere(0.5f), ksVector3.Zero, ksQuaternion.Identity));
            body.SetGlobalPose(new ksVector3(0, 10, 0), ksQuaternion.Identity);
            scene.AddActor(body);

            for (int i = 0; i < 10; i++)
            {
                scene.Simulate(0.1f);
                scene.FetchResults();
            }
            ksVector3 position = Marshal.PtrToStructure<ksVector3>(transform);
            Marshal.FreeHGlobal(transform);
            Assert.True(position.Y < 6f && position.Y > 4f, "fell to " + position.Y);
            Assert.True(body.LinearVelocity.Y < -9f);

            // Straight down from the side of the body, the ray meets the box's top face.
            pxRaycastBuffer buffer = new pxRaycastBuffer(8);
            Assert.True(scene.Raycast(new ksVector3(3, 20, 0), new ksVector3(0, -1, 0), 100, buffer));
            Assert.Same(ground, buffer.Block.Actor);
            Assert.Equal(19.5f, buffer.Block.Distance, 3);
            Assert.Equal(0.5f, buffer.Block.Position.Y, 3);
            // From above the body, the sphere is hit first.
            Assert.True(scene.Raycast(new ksVector3(0, 20, 0), new ksVector3(0, -1, 0), 100, buffer));
            Assert.Same(body, buffer.Block.Actor);
        }
    }
}
