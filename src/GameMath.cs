using System;



    public class GameMath
    {
        // The current time. Type 1, the only type the library asks for, gives milliseconds.
        public static long GetCurrTime(int type)
        {
            return DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
        }
    }
