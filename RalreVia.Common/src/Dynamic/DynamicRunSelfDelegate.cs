/*
 * Runs a predefined report job through a new DynamicRun that reports back to this object, and
 * calls a caller-supplied action when the run reports it has finished. Both run methods store the
 * action first, then set up the run, list it and request date sort order; pastEventsCount reads
 * the events that run leaves behind.
 */
using System;
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;

namespace RalreVia.Common.Dynamic;

public class DynamicRunSelfDelegate : IDynamicRunProgressUpdateProtocol
{
    public DynamicRun? dynamicRun { get; set; }
    public Action? completionBlock { get; set;}

    public void runWithPreDefinedJobType(TPredefinedReportJobType jobType, CalculatedChart radixChart, Action completion)
    {
        completionBlock = completion;
        dynamicRun = new DynamicRun(this);
        dynamicRun.setupWithPreDefinedJobType(jobType, radixChart);
        dynamicRun.runListing();
        if (dynamicRun.dynReportEvents != null)
            dynamicRun.dynReportEvents.setSortOrder(TSortOrder.Sort_Date);
    }

    public void runWithPreDefinedJobType2(TPredefinedReportJobType2 jobType, CalculatedChart radixChart, Action completion)
    {
        completionBlock = completion;
        dynamicRun = new DynamicRun(this);
        dynamicRun.setupWithPreDefinedJobType2(jobType, radixChart);
        dynamicRun.runListing();
        if (dynamicRun.dynReportEvents != null)
            dynamicRun.dynReportEvents.setSortOrder(TSortOrder.Sort_Date);
    }

    public int pastEventsCount()
    {
        int result = 0;
        // Walks events from the front and stops at the first one not earlier than the current UTC
        // Julian day, so the count is right only when the list is in ascending date order; with no
        // run or no event list it returns 0.
        if (dynamicRun?.dynReportEvents == null) return result;
        double jdNow = ETEventDetails.jdFromDateTimeUtc(DateTime.UtcNow);
        foreach (var evt in dynamicRun.dynReportEvents.dynamicEvents)
        {
            if (!(evt.julDayUT < jdNow))
                break;
            result++;
        }
        return result;
    }

    public static TDynamicEvent dynamicEventFromNSData(TDynamicEvent dynEventData)
    {
        // Data is already in the right form; it's close enough to pretend the NSData is an TDynamicEvent...
        return dynEventData;
    }

    public bool abortRun()
    {
        return false;
    }

    public void dynamicRunProgressUpdate(string methodName, string status, float itemsToDo, float itemsDone)
    {
    }

    /// <summary>
    /// Clearing the action after invoking it makes any later call do nothing.
    /// </summary>
    public void runFinished()
    {
        completionBlock?.Invoke();
        completionBlock = null;
    }
}
