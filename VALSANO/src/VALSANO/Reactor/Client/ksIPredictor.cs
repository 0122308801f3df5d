using System.Collections.Generic;

namespace VALSANO.Reactor.Client
{
    public interface ksIPredictor
    {
        #region Properties
        bool RequiresController { get; }
        #endregion

        #region Initialization

        /// <summary>
        /// Called once the server has created an entity.  Use this to check
        /// builder information if needed and update your initial settings.
        /// Return false if initialization fails and this predictor should
        /// be not used.
        /// </summary>
        bool Initialize(ksBaseRoom room, ksBaseEntity entity, ksBasePlayer player);

        void Enabled();
        void Disabled();

        /// <summary>
        /// Called when the object is removed from the Entity Manager so that
        /// any garbage can be collected.  For example, remove any of your
        /// Predictor's GameObjects that were created for it.
        /// </summary>
        void Detached();
        #endregion

        /// <summary>
        /// Defines if a property ID should be handled by the predictor.  This
        /// allows the Predictor to create custom properties that it has
        /// control over that are not sent to the server.
        /// </summary>
        bool IsPredictedProperty(uint propertyId);

        /// <summary>
        /// Called once an Entity update is received from the server.  This
        /// function should return true if the update needs to be
        /// re-predicted for after the Predictor is done updating.
        /// </summary>
        bool ServerUpdate(
			ksReadOnlyTransformState state,
            Dictionary<uint, ksMultiType> properties,
            bool teleport, bool idle);

        /// <summary>
        /// Called after we have run client side prediction for this frame.
        /// Here you may adjust the predicted position, rotation or other
        /// state of an object.  Return true if you have modified the state
        /// and we should re-check for collision.
        /// </summary>
        bool ClientUpdate(ksTransformState state, Dictionary<uint, ksMultiType> properties);

        /// <summary>
        /// Called once per client update frame to provide the predictor with local input
        /// </summary>
        void InputUpdate(ksInput input);
    }
}
