// Stand-in for the maker's logging class: writes exceptions to standard error.
using System;

namespace Intuit.Applications.ProSeries.Utils.Logging
{
    public class LogWrapper
    {
        public void LogException(Exception e)
        {
            Console.Error.WriteLine(e);
        }
    }
}
