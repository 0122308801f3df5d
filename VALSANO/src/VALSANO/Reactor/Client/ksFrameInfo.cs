/*
 * Stores a frame's size and the amount received so far, and derives their ratio as progress.
 */
namespace VALSANO.Reactor.Client
{
    public struct ksFrameInfo
    {
        private int m_size;
        private int m_amountReceived;

        public int Size  { get { return m_size; } }
        public int AmountReceived { get { return m_amountReceived; } }
        public float Progress
        {
            get
            {
                // A size of zero or less returns 0 instead of dividing by it.
                if (m_size <= 0)
                {
                    return 0;
                }

                // For example, 250 of 1000 gives 0.25; the result is not clamped to 1.
                return (float)m_amountReceived / (float)m_size;
            }
        }

        public ksFrameInfo(int size, int amountReceived)
        {
            m_size = size;
            m_amountReceived = amountReceived;
        }
    }
}
