/*
 * Tests the four timing slots of counter_c. Slots are started and lapped around short sleeps. The
 * elapsed time is read back as hours, minutes, seconds and sub-second parts, and one slot is
 * linked as an offset that is subtracted from another.
 */
using System.Threading;
using Xunit;

namespace Log_n.Tests
{
    public class counterTests_c
    {
        /// <summary>
        /// Turns the split reading into microseconds. For example, 0 h, 1 m, 2 s and 500 us gives
        /// ((0*60+1)*60+2)*1000000+500 = 62000500. The 60L keeps the sum in long, because an int
        /// would overflow past about 35 minutes.
        /// </summary>
        static long readMicrosec(counter_c cnt, int idx)
        {
            int h, m, s, us;
            Assert.Equal(0, cnt.readCounter_Iu(idx, out h, out m, out s, out us));
            return ((h * 60L + m) * 60 + s) * 1000000 + us;
        }

        [Fact]
        public void readCounter_GivesAtLeastTheTimeSlept()
        {
            counter_c cnt = new counter_c();
            int resM, resE, qt;
            Assert.Equal(0, cnt.initCounters(out resM, out resE, out qt));

            cnt.startCounter(2);
            Thread.Sleep(50);
            cnt.lapCounter(2);

            int h, m, s, ms, us;
            Assert.Equal(0, cnt.readCounter_I(2, out h, out m, out s, out ms, out us));
            // Only seconds and milliseconds are compared, which is enough because the sleep is far
            // below a minute.
            Assert.True(s * 1000 + ms >= 50);
            string str;
            cnt.strCounter(h, m, s, ms, us, out str);
            // Hours, minutes and seconds are zero-padded to two digits, followed by three digits
            // of milliseconds and three of microseconds.
            Assert.Matches(@"^00:00:\d\d\.\d{3}'\d{3}$", str);
        }

        [Fact]
        public void counterIndexOutside0To3_Returns9002()
        {
            counter_c cnt = new counter_c();
            int h, m, s, ms, us;

            // Indexes 4 and -1 are both rejected with the same code, for every operation that
            // takes a slot index.
            Assert.Equal(9002, cnt.startCounter(4));
            Assert.Equal(9002, cnt.lapCounter(-1));
            Assert.Equal(9002, cnt.readCounter_I(4, out h, out m, out s, out ms, out us));
            Assert.Equal(9002, cnt.setOffsetCounter(0, 4));
        }

        [Fact]
        public void readCounter_SubtractsTheLinkedOffsetCounter()
        {
            counter_c cnt = new counter_c();
            int resM, resE, qt;
            cnt.initCounters(out resM, out resE, out qt);

            // Slot 0 covers both sleeps and slot 3 covers only the first, so the offset is roughly
            // half of the whole.
            cnt.startCounter(0);
            cnt.startCounter(3);
            Thread.Sleep(30);
            cnt.lapCounter(3);
            Thread.Sleep(30);
            cnt.lapCounter(0);

            long whole = readMicrosec(cnt, 0);
            long offset = readMicrosec(cnt, 3);
            Assert.True(offset >= 30000);
            Assert.Equal(0, cnt.setOffsetCounter(0, 3));
            // The range of plus or minus one microsecond allows for rounding when the subtracted
            // time is split and read again.
            Assert.InRange(readMicrosec(cnt, 0), whole - offset - 1, whole - offset + 1);
        }
    }
}
