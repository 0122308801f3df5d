/*
 * Abstract base for game scripts that drive a player-controlled entity. Subclasses supply a Type
 * id, input registration and a fixed-interval Update. Code inside the assembly fills in the input,
 * time, physics, entity and component references through the internal setters. Properties reads
 * through to the entity's property map, so Entity must be assigned before Properties is used.
 */
using System;

namespace VALSANO.Reactor
{
	/// <summary>
	/// Being abstract, this class is only ever used through subclasses that implement Type,
	/// RegisterInputs and Update.
	/// </summary>
	[UnityProxy("ksPlayerControllerAsset", true)]
	[ksSharedData]
	public abstract class ksPlayerController : ksScriptAsset
	{
		#region Properties

		/// <summary>
		/// The input object associated with the player.
		/// </summary>
		public ksInput Input { get { return m_input; } internal set { m_input = value; } }

		/// <summary>
		/// The transform component associated with the player.
		/// </summary>
		public ksTransform Transform { get { return m_transform; } internal set { m_transform = value; } }

		/// <summary>
		/// The 2D transform component associated with the player.
		/// </summary>
		public ksTransform2D Transform2D { get { return m_transform2D; } internal set { m_transform2D = value; } }

		/// <summary>
		/// The rigidbody component associated with the player.
		/// </summary>
		public ksIRigidBody RigidBody { get { return m_rigidBody; } internal set { m_rigidBody = value; } }

		/// <summary>
		/// The 2D rigidbody component associated with the player.
		/// </summary>
		public ksIRigidBody2D RigidBody2D { get { return m_rigidBody2D; } set { m_rigidBody2D = value;} }

		/// <summary>
		/// The character controller component associated with the player.
		/// </summary>
		public ksICharacterController CharacterController { get { return m_characterController; } internal set { m_characterController = value; } }

		/// <summary>
		/// THe entity.
		/// </summary>
		public ksIEntity Entity { get { return m_entity; } internal set { m_entity = value; } }

		/// <summary>
		/// The global time object.
		/// </summary>
		public ksTime Time { get { return m_time; } internal set { m_time =value; } }

		/// <summary>
		/// <para>
		/// This must return a unique ID assigned to the controller component. No
		/// two controller components on the same game can return the same ID.
		/// </para>
		/// 
		/// <para>
		/// Example:
		/// <c>return 'C' + 'U' + 'S' + 'T';</c>
		/// </para>
		/// 
		/// <para>
		/// It would be advised to register the ID in the reference sheet so a collision
		/// does not occur with a different implementation of the controller.
		/// </para>
		/// </summary>
		public abstract uint Type { get; }

		/// <summary>
		/// Entity properties set upon this instance of the controller.
		/// </summary>
		public ksPropertyMap Properties { get { return m_entity.Properties; } }

		/// <summary>
		/// Access to the physics engine's information and settings.
		/// </summary>
		public ksBasePhysics Physics { get { return m_physics; } internal set { m_physics = value; } }

		/// <summary>
		/// <para>
		/// If set to true, the library will attempt to update the unverified transform
		/// using the controller's Update function.
		/// </para>
		/// <para>
		/// If set to false, the library will automatically override all changes made to the
		/// unverified transform. This means the controller will not be able to directly control the
		/// entity unless it has control of its parent entity.
		/// </para>
		/// </summary>
		public bool UseInputPrediction { get { return m_useInputPrediction; } set { m_useInputPrediction = value; } }

		/// <summary>
		/// (Optional) Input configurations.
		/// </summary>
		/// <remarks>
		/// Must be supported client side.
		/// It is advised to setup your inputs in this callback
		/// </remarks>
		public abstract void RegisterInputs(ksInputRegistrar registrar);
		#endregion

		#region Private/Protected Variables
		/// <summary>
		/// Backing fields for the context properties. They stay null until assigned, so reading
		/// Properties before m_entity is set dereferences null.
		/// </summary>
		ksInput m_input;
		ksTransform m_transform;
		ksTransform2D m_transform2D;
		ksIRigidBody m_rigidBody;
		ksIRigidBody2D m_rigidBody2D;
		ksICharacterController m_characterController;
		ksIEntity m_entity;
		ksTime m_time;
		ksBasePhysics m_physics;

		/// <summary>
		/// Defaults to true, so a new controller uses input prediction unless UseInputPrediction is
		/// set to false.
		/// </summary>
		[ksEditable]
		private bool m_useInputPrediction = true;
		#endregion

		#region Public Methods
		/// <summary>
		/// Called before any other function in the object.
		/// </summary>
		public virtual void Initialize() { }

		/// <summary>
		/// Called on the server and the client at a fixed interval.
		/// </summary>
		public abstract void Update();

		/// <summary>
		/// Hides the base Clone with a new virtual slot and casts its result, so callers get a
		/// ksPlayerController. A call made through a ksScriptAsset reference reaches the base
		/// method instead of any override of this one.
		/// </summary>
		public new virtual ksPlayerController Clone()
		{
			return (ksPlayerController)base.Clone();
		}
		#endregion
	}
}
