/*
 * Measures elapsed time with the Windows high-resolution performance counter imported from
 * Kernel32, so it works only on Windows. Four slots each hold a start and a stop tick value and
 * may name another slot whose elapsed ticks are subtracted. initCounters resets the slots and must
 * run first. The start, lap and stop-start methods update the ticks, and the read methods turn a
 * tick difference into hours, minutes, seconds and sub-second parts using the counter frequency.
 */
using System.Runtime.InteropServices;

namespace Log_n
{
    public class counter_c
    {
        //windows specific import
        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long lpFrequency);

        const int MAX_COUNTERS = 4;

        /// <summary>
        /// This is an array of structs, so each Counters[q] field is updated in place, including
        /// through the out arguments passed to QueryPerformanceCounter.
        /// </summary>
        myCounter_s [] Counters = new myCounter_s[MAX_COUNTERS] ;

        // return codes

        const int QPT_OK = 0;
        const int QPT_ERROR_COUNTER_UNSUPPORTED = 9001;
        const int QPT_ERROR_INVALID_COUNTER = 9002;
        const int QPT_ERROR_BUFFER = 9100;

        /// <summary>
        /// Valid slot indexes are 0 to 3.
        /// </summary>
        private bool bCheckIdx(int counterIdx)
        {
            return(counterIdx >= 0 && counterIdx < MAX_COUNTERS) ;
        }

        /// <summary>
        /// Reports the resolution as pResolutionM times 10 to the power pResolutionE seconds. A 10
        /// MHz frequency falls in the 1e6 branch: 1e9 / 1e7 = 100 with exponent -9, i.e. 100 ns.
        /// Integer division truncates, so 3 MHz gives 333 ns. The slots are reset even when the
        /// frequency query fails.
        /// </summary>
        public int initCounters(out int pResolutionM, out int pResolutionE, out int pQt)
        {
            pResolutionM = pResolutionE = 0;
            pQt = MAX_COUNTERS;
            
            long pFreq;

            for(int q=0; q<MAX_COUNTERS; q++)
            {
                Counters[q].start = Counters[q].stop = 0;
                Counters[q].offsetCounterIdx = -1;
            }

            if(! QueryPerformanceFrequency(out pFreq))
              return QPT_ERROR_COUNTER_UNSUPPORTED;

            // ottimizzo per non andare in overflow : 1e12

            if(pFreq >= 1000000000)
            {
              pFreq = (1000000000000L / pFreq) ;
              pResolutionM = (int) (pFreq & 0xFFFFFFFF) ;
              pResolutionE = -12;
            }
            else if(pFreq >= 1000000) // 1e9
            {
              pFreq = 1000000000 / pFreq ;
              pResolutionM = (int) (pFreq & 0xFFFFFFFF) ;
              pResolutionE = -9;
            }
            else if(pFreq >= 1000) // 1e6
            {
              pFreq = 1000000 / pFreq ;
              pResolutionM = (int) (pFreq & 0xFFFFFFFF) ;
              pResolutionE = -6;
            }
            else // 1e3
            {
              pFreq = 1000 / pFreq ;
              pResolutionM = (int) (pFreq & 0xFFFFFFFF) ;
              pResolutionE = -3;
            }

            return QPT_OK ;
        }

        /// <summary>
        /// Sets stop equal to start, so a read straight afterwards gives zero.
        /// </summary>
        public int startCounter(int counterIdx)
        {
            if(! bCheckIdx(counterIdx))
              return QPT_ERROR_INVALID_COUNTER;

            bool ret = QueryPerformanceCounter(out Counters[counterIdx].start) ;
            Counters[counterIdx].stop = Counters[counterIdx].start ;

            return ret ? QPT_OK : QPT_ERROR_COUNTER_UNSUPPORTED ;
        }

        /// <summary>
        /// Moves only stop, so repeated laps give the growing time since the start.
        /// </summary>
        public int lapCounter(int counterIdx)
        {
            if(! bCheckIdx(counterIdx))
              return QPT_ERROR_INVALID_COUNTER;

            return QueryPerformanceCounter(out Counters[counterIdx].stop) ? QPT_OK : QPT_ERROR_COUNTER_UNSUPPORTED ;
        }

        /// <summary>
        /// Shifts the window: the old stop becomes the start and now becomes the stop, so a read
        /// gives the time between the two latest marks.
        /// </summary>
        public int stopStartCounter(int counterIdx)
        {
            long curCounter;

            if(! bCheckIdx(counterIdx))
              return QPT_ERROR_INVALID_COUNTER;

            bool ret = QueryPerformanceCounter(out curCounter) ;
            Counters[counterIdx].start = Counters[counterIdx].stop ;
            Counters[counterIdx].stop = curCounter ;

            return ret ? QPT_OK : QPT_ERROR_COUNTER_UNSUPPORTED ;
        }

        /// <summary>
        /// A negative offset index clears the link, since reads subtract only when it is 0 or more.
        /// For example, slot 0 spanning 10 ms with slot 1 spanning 4 ms as its offset reads as 6
        /// ms.
        /// </summary>
        public int setOffsetCounter(int counterIdx, int offsetCounterIdx)
        {
            if(! bCheckIdx(counterIdx))
              return QPT_ERROR_INVALID_COUNTER;

            if(offsetCounterIdx >= 0 && ! bCheckIdx(offsetCounterIdx))
              return QPT_ERROR_INVALID_COUNTER;

            Counters[counterIdx].offsetCounterIdx = offsetCounterIdx  ;

            return QPT_OK ;
        }

        /// <summary>
        /// Works out the sub-second part from the remainder before dividing, so the multiplication
        /// applies only to a value below the frequency. At 10 MHz, 25,000,000 ticks leave a
        /// remainder of 5,000,000, which gives 500,000 µs, plus 2 whole seconds, i.e. 0 h, 0 min, 2
        /// s. The frequency is queried on every call.
        /// </summary>
        public int readCounter_Vu(long counterValue, out int pHours, out int pMinutes, out int pSeconds, out int pMicrosec)
        {
            long pFreq ;
            QueryPerformanceFrequency(out pFreq) ;

            long counter = counterValue;

            long microsec = counter % pFreq * 1000000 / pFreq ;
            pMicrosec = (int)(microsec & 0xFFFFFFFF) ;
            counter /= pFreq ;

            long hours = counter / 3600 ;
            pHours = (int)(hours & 0xFFFFFFFF) ;
            counter -= (hours * 3600) ;
            long minutes = counter / 60 ;
            pMinutes = (int)(minutes & 0xFFFFFFFF) ;
            long seconds = counter - (minutes * 60) ;
            pSeconds = (int)(seconds & 0xFFFFFFFF) ;

            return QPT_OK ;
        }

        /// <summary>
        /// Splits the microseconds into milliseconds and a remainder, e.g. 500,123 µs becomes 500
        /// ms and 123 µs.
        /// </summary>
        public int readCounter_V(long counterValue, out int pHours, out int pMinutes, out int pSeconds, out int pMillisec, out int pMicrosec)
        {
            int ret;

            pMillisec = pMicrosec = 0;

            ret = readCounter_Vu(counterValue, out pHours, out pMinutes, out pSeconds, out pMicrosec) ;

            if(ret == QPT_OK)
            {
              pMillisec = pMicrosec / 1000 ;
              pMicrosec = pMicrosec % 1000 ;
            }

            return ret ;
        }

        /// <summary>
        /// Reads a slot's stop minus start, less the offset slot's span. An invalid index returns
        /// QPT_ERROR_INVALID_COUNTER with every output set to 0.
        /// </summary>
        public int readCounter_I(int counterIdx, out int pHours, out int pMinutes, out int pSeconds, out int pMillisec, out int pMicrosec)
        {
            long counter;

            pMicrosec = pMillisec = pSeconds = pMinutes = pHours = 0;

            if(! bCheckIdx(counterIdx))
              return QPT_ERROR_INVALID_COUNTER;

            counter = Counters[counterIdx].stop - Counters[counterIdx].start ;
            if(Counters[counterIdx].offsetCounterIdx >= 0)
              counter -= Counters[Counters[counterIdx].offsetCounterIdx].stop - Counters[Counters[counterIdx].offsetCounterIdx].start ;

            return readCounter_V(counter, out pHours, out pMinutes, out pSeconds, out pMillisec, out pMicrosec);
        }

        /// <summary>
        /// Same arithmetic as readCounter_I, but the sub-second part stays as microseconds only.
        /// </summary>
        public int readCounter_Iu(int counterIdx, out int pHours, out int pMinutes, out int pSeconds, out int pMicrosec)
        {
            long counter;

            pMicrosec = pSeconds = pMinutes = pHours = 0;

            if(! bCheckIdx(counterIdx))
              return QPT_ERROR_INVALID_COUNTER;

            counter = Counters[counterIdx].stop - Counters[counterIdx].start ;
            if(Counters[counterIdx].offsetCounterIdx >= 0)
              counter -= Counters[Counters[counterIdx].offsetCounterIdx].stop - Counters[Counters[counterIdx].offsetCounterIdx].start ;

            return readCounter_Vu(counter, out pHours, out pMinutes, out pSeconds, out pMicrosec);
        }

        /// <summary>
        /// Pads every field, e.g. 1, 2, 3, 4, 5 gives "01:02:03.004'005".
        /// </summary>
        public int strCounter(int hours, int minutes, int seconds, int millisec, int microsec, out string strTimeLog)
        {
            strTimeLog = string.Format("{0,2:00}:{1,2:00}:{2,2:00}.{3,3:000}'{4,3:000}", hours, minutes, seconds, millisec, microsec);
            return QPT_OK;
        }

        /// <summary>
        /// Converts the current raw counter value itself rather than a slot's difference.
        /// </summary>
        public int PcOnSince(out int pHours, out int pMinutes, out int pSeconds, out int pMillisec, out int pMicrosec)
        {
            long performancecounter ;
            pMicrosec = pMillisec = pSeconds = pMinutes = pHours = 0;


            if(! QueryPerformanceCounter(out performancecounter))
              return QPT_ERROR_COUNTER_UNSUPPORTED ;

            return readCounter_V(performancecounter, out pHours, out pMinutes, out pSeconds, out pMillisec, out pMicrosec);
        }

        public int PcOnSince_u(out int pHours, out int pMinutes, out int pSeconds, out int pMicrosec)
        {
            long performancecounter ;
            pMicrosec = pSeconds = pMinutes = pHours = 0;

            if(! QueryPerformanceCounter(out performancecounter))
              return QPT_ERROR_COUNTER_UNSUPPORTED ;

            return readCounter_Vu(performancecounter, out pHours, out pMinutes, out pSeconds, out pMicrosec);
        }
    }

    public struct myCounter_s
    {
        public long start ;
        public long stop;
        public int offsetCounterIdx ;
    }

}
