/*
 * Exercises DynamicRun with a fixed one-month transit job on the given chart, acting as its own
 * progress listener that ignores updates, never asks to abort and does nothing when the run
 * finishes, then sets up a default column set.
 */
using RalreVia.Common.ChartCalcs;
using RalreVia.Common.ChartFiles;
using RalreVia.Common.Planets;

namespace RalreVia.Common.Dynamic;

public class DynamicTest : IDynamicRunProgressUpdateProtocol
{
    public static void test(CalculatedChart baseDynChart)
    {
        var dt = new DynamicTest();
        dt.runA(baseDynChart);
    }

    void runA(CalculatedChart baseDynChart)
    {
        var dynRun = new DynamicRun(this);
        dynRun.setupWithPreDefinedJobType(TPredefinedReportJobType.PRJ_TransitsInners1Mth, baseDynChart);
        dynRun.runListing();

        var eventCols = new TEventListColumns();
        eventCols.setDefaultReportColumns();
    }

    public void dynamicRunProgressUpdate(string methodName, string status, float itemsToDo, float itemsDone)
    {
    }

    public bool abortRun()
    {
        return false;
    }

    public void runFinished()
    {
    }
}
