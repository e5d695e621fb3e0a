// Stand-in for UnityEngine.ParticleSystem (Unity engine; not available here). Its modules keep the values set through them; no particle is emitted.
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        private int m_MaxParticles = 1000;
        private MinMaxCurve m_RateOverTime = new MinMaxCurve(10f);
        private Vector3 m_Box = Vector3.one;

        // As in Unity, a module is a handle: setting a value through a copy sets it on the system.
        public MainModule main
        {
            get { return new MainModule(this); }
        }

        public EmissionModule emission
        {
            get { return new EmissionModule(this); }
        }

        public ShapeModule shape
        {
            get { return new ShapeModule(this); }
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public int maxParticles
            {
                get { return system.m_MaxParticles; }
                set { system.m_MaxParticles = value; }
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system)
            {
                this.system = system;
            }

            public MinMaxCurve rateOverTime
            {
                get { return system.m_RateOverTime; }
                set { system.m_RateOverTime = value; }
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem system;

            internal ShapeModule(ParticleSystem system)
            {
                this.system = system;
            }

            public Vector3 box
            {
                get { return system.m_Box; }
                set { system.m_Box = value; }
            }
        }

        /// <summary>
        /// Only constantMax is kept here, while Unity's MinMaxCurve also has a mode, a lower
        /// constant and curves, so this stub cannot hold a random range or a curve.
        /// </summary>
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                constantMax = constant;
            }

            public float constantMax { get; set; }
        }
    }
}
