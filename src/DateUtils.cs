using System;

public class DateUtils {

    /// <summary>
    /// Converts seconds since 1970 to a DateTime; one second is 10,000,000 ticks, so 86400 gives
    /// 1970-01-02.
    /// </summary>
    public static DateTime TimeStamp2Date(long timeStamp)
    {
        
         // First make a System.DateTime equivalent to the UNIX Epoch.
         System.DateTime dateTime = new DateTime(1970, 1, 1);

         // Add the number of seconds in UNIX timestamp to be converted.
         dateTime = dateTime.AddTicks(timeStamp * 10000000  );

        return dateTime;
    }

    public static long Date2TimeStamp( DateTime date)
    {
        TimeSpan t = date.Subtract(new DateTime(1970, 1, 1));

        // Integer division drops fractional seconds.
        return t.Ticks / 10000000;
    }

    public static long CurrentTimestamp
    {
        get
        {
           return DateUtils.Date2TimeStamp(DateTime.UtcNow);
        }
    }
}
