/*
 * Tracks which job steps a run should perform and which succeeded. The request marks each
 * requested type to process, callers ask ShouldProcess before a step and report it through
 * SetSuccess, and ProcessingSuccess compares successful processed steps with steps that should
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlveTro.Common.Enums;

namespace AlveTro.Common.Models.EpicorCompass;
public class JobStep
{
    public JobStep(JobStepType jobStepType, bool process = false)
    {
        JobStepType = jobStepType;
        Process = process;
    }
    public JobStepType JobStepType { get; private set; }
    public bool Process { get; private set; }
    public bool Success { get; set; }
}

public class JobProcessingRequest
{
    public List<JobStep> JobSteps { get; set; }

    public JobProcessingRequest(List<JobStepType> stepsToProcess)
    {
        JobSteps = stepsToProcess.Select(x => new JobStep(x, true)).ToList();
    }

    /// <summary>
    /// Steps listed here are skipped whenever a debugger is attached, even if requested.
    /// </summary>
    private List<JobStepType> DontProcessInDebugger => [ JobStepType.UpdatePOSData ];

    public bool ShouldProcess(JobStepType jobStepType)
    {
        if (System.Diagnostics.Debugger.IsAttached && DontProcessInDebugger.Contains(jobStepType))
            return false;

        // True only when some step of this type has Process set; a null list gives false.
        return JobSteps != null && JobSteps.Where(x => x.JobStepType == jobStepType && x.Process).FirstOrDefault() != null;
    }

    public bool JobWasSuccess(JobStepType jobStepType)
    {
        return JobSteps != null && JobSteps.Where(x => x.JobStepType == jobStepType && x.Success).FirstOrDefault() != null;
    }

    public void SetSuccess(JobStepType epicorMySqlExtractorStepType, bool success)
    {
        if (JobSteps != null)
        {
            var item = JobSteps.Where(x => x.JobStepType == epicorMySqlExtractorStepType).FirstOrDefault();

            if (item == null)
            {
                // A result for an unlisted type adds a step marked Process, so it then counts in
                // both totals below.
                item = new JobStep(epicorMySqlExtractorStepType, true);
                JobSteps.Add(item);
            }

            item.Success = success;
        }
    }

    public int ActionCount { get {  return JobSteps.Count(x => ShouldProcess(x.JobStepType)); } }
    public List<Tuple<JobStepType, bool>> ActionSteps { get { return JobSteps.Select(x => new Tuple<JobStepType, bool>(x.JobStepType, ShouldProcess(x.JobStepType))).ToList(); } }
    public int SuccessCount { get { return JobSteps.Count(x => x.Success && x.Process); } }

    /// <summary>
    /// Example: two requested steps with one success gives 1 &gt;= 2, false; under a debugger with
    /// UpdatePOSData as one of them, ActionCount drops to 1 and the other step's success alone
    /// makes it true.
    /// </summary>
    public bool ProcessingSuccess => SuccessCount >= ActionCount;
}
