/*
 * Keeps the most recent write samples in a fixed-size ring buffer and averages them on demand.
 * InsertWriteInfo advances a wrapping index and overwrites the oldest slot once the buffer is
 * full. getWriteAverage divides the sum of the filled slots by their count. Each method logs and
 * returns -1 when it catches an exception.
 */
using LOG = CommonLib.Control.NVRUtil;

namespace DllHealthChkMan.Contents.IOBandwidth
{
    public sealed class IOAverageCalculator
    {
        private int maximumCycle;

        private double[] resultListWrite;

        private int countWrite;
        /// <summary>
        /// Starts at -1 so that the first insert lands in slot 0.
        /// </summary>
        private int indexWrite = -1;

        private double averageWrite;

        public IOAverageCalculator(int checkCycle)
        {
            this.maximumCycle = checkCycle;
            this.resultListWrite = new double[this.maximumCycle];
        }

        /// <summary>
        /// With a cycle count of 0, the modulo in InsertWriteInfo divides by zero, so each insert
        /// logs and returns -1.
        /// </summary>
        public IOAverageCalculator()
        {
            this.maximumCycle = 0;
            this.resultListWrite = null;
        }

        public int InsertWriteInfo(double lastvalue)
        {
            try
            {
                indexWrite = (indexWrite + 1) % this.maximumCycle;
                this.resultListWrite[indexWrite] = lastvalue;

                // countWrite stops at capacity, so the average covers at most the last
                // maximumCycle samples.
                if (countWrite < maximumCycle)
                    countWrite++;
            }
            catch (System.Exception ex)
            {
                LOG.OutputDebugString(LOG.LogLevel.ERROR, this, string.Format("### DllHealthChkManager::InsertWriteInfo() failed [{0}] ###\n", ex.Message));
                return -1;
            }

            return 0;
        }

        public double getWriteAverage()
        {
            try
            {
                double resultWrite = 0;

                if (countWrite != 0)
                {
                    // The filled slots are always 0 to countWrite-1: e.g. capacity 3 and samples
                    // 10, 20, 30, 40 leave [40, 20, 30] and an average of 30.
                    for (int i = 0; i < countWrite; i++)
                        resultWrite += this.resultListWrite[i];
                    averageWrite = resultWrite / countWrite;
                }
                else
                    averageWrite = 0;
            }
            catch (System.Exception ex)
            {
                LOG.OutputDebugString(LOG.LogLevel.ERROR, this, string.Format("### DllHealthChkManager::getWriteAverage() fail : [{0}] ###\n", ex.Message));
                return -1;
            }

            return averageWrite;
        }
    }
}
