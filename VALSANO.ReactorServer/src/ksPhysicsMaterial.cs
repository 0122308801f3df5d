/*
 * Wraps a native PhysX material so scripts can edit its friction, restitution and combine modes;
 * every property reads and writes the native object directly, with nothing cached. Each wrapper
 * registers itself in the native material's UserData, so Get and Default hand back that same
 * wrapper instead of making another.
 */
namespace VALSANO.Reactor.Server {
    [UnityProxy("PhysicMaterial", false)]
    public sealed class ksPhysicsMaterial : ksScriptAsset {
        /// <summary>
        /// These values are cast straight to and from the native combine-mode enum, so their order
        /// must match that enum.
        /// </summary>
        public enum CombineMode : byte {
            AVERAGE,
            MIN,
            MULTIPLY,
            MAX
        }

        private static ksPhysicsMaterial m_default;
        public static ksPhysicsMaterial Default {
            get {
                // The cache is rebuilt whenever the engine's default material is no longer the one
                // it wraps; with no native default, null is returned and the old cache is left
                // untouched.
                if(m_default == null || m_default.PhysXMaterial != PhysX.pxPhysics.DefaultMaterial)
                    if(PhysX.pxPhysics.DefaultMaterial == null) return null;
                    else m_default = new ksPhysicsMaterial(PhysX.pxPhysics.DefaultMaterial);
                return m_default;
            }
            set {
                // Null or an unchanged value is ignored, so this setter can never clear the native
                // default.
                if(m_default != value && value != null) {
                    m_default = value;
                    PhysX.pxPhysics.DefaultMaterial = value.PhysXMaterial;
                }
            }
        }

        public static ksPhysicsMaterial Get(PhysX.pxMaterial material) {
            // A native material that has no wrapper in UserData gets a new one, and that wrapper
            // registers itself there.
            ksPhysicsMaterial m = material.UserData as ksPhysicsMaterial;
            if(m == null)
                return new ksPhysicsMaterial(material);
            return m;
        }

        private PhysX.pxMaterial m_material;
        public PhysX.pxMaterial PhysXMaterial {
            get { return m_material; }
        }

        [ksEditable]
        public float StaticFriction {
            get { return m_material.StaticFriction; }
            set { m_material.StaticFriction = value; }
        }

        [ksEditable]
        public float DynamicFriction {
            get { return m_material.DynamicFriction; }
            set { m_material.DynamicFriction = value; }
        }

        [ksEditable]
        public float Restitution {
            get { return m_material.Restitution; }
            set { m_material.Restitution = value; }
        }

        [ksEditable]
        public CombineMode FrictionCombineMode {
            get { return (CombineMode)m_material.FrictionCombineMode; }
            set { m_material.FrictionCombineMode = (PhysX.pxMaterialCombineMode)value; }
        }

        [ksEditable]
        public CombineMode RestitutionCombineMode {
            get { return (CombineMode)m_material.RestitutionCombineMode; }
            set { m_material.RestitutionCombineMode = (PhysX.pxMaterialCombineMode)value; }
        }


        //CONSTRUCTORS
        public ksPhysicsMaterial() : this(new PhysX.pxMaterial(0.6f, 0.6f, 0f, PhysX.pxMaterialCombineMode.AVERAGE, PhysX.pxMaterialCombineMode.AVERAGE)) { }
        
        /// <summary>
        /// Storing the wrapper in UserData is what lets Get and Default map a native material back
        /// to this instance.
        /// </summary>
        private ksPhysicsMaterial(PhysX.pxMaterial material) {
            m_material = material;
            material.UserData = this;
        }
    }
}
