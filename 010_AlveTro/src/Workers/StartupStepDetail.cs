/*
 * Records the timing and outcome of one startup step. Construction stamps StartTime from the local
 * clock, and assigning Success stamps EndTime, which Duration is measured against. StepName turns
 * the step type into a display label.
 */
using System;
using AlveTro.Common.Enums;

namespace AlveTro.Workers;

public class StartupStepDetail
{
    private bool success;

    public StartupStepDetail(StartupStepTypeEnum startupStepEnum)
    {
        StartTime = DateTime.Now;
        StepType = startupStepEnum;
    }

    /// <summary>
    /// Zero while EndTime is null. For example, a start at 10:00:00 and Success set at 10:00:02.5
    /// give 2.5 seconds.
    /// </summary>
    public TimeSpan Duration
    {
        get
        {
            if (EndTime == null)
            {
                return new TimeSpan(0);
            }
            else
            {
                return EndTime.Value.Subtract(StartTime);
            }
        }
    }

    /// <summary>
    /// Null until Success is assigned. It can also be set directly, which changes Duration.
    /// </summary>
    public DateTime? EndTime { get; set; }

    public DateTime StartTime { get; set; }

    /// <summary>
    /// Any step type not listed falls back to "Loading". The Loaded step shows "Success".
    /// </summary>
    public string StepName
    {
        get
        {
            string returnvalue;

            switch (StepType)
            {
                case StartupStepTypeEnum.Initializing:
                    returnvalue = "Initializing"; break;
                case StartupStepTypeEnum.LoadingStoreInformation:
                    returnvalue = "Loading Store Information"; break;
                case StartupStepTypeEnum.PerformingBasicChecks:
                    returnvalue = "Validating Basic Information"; break;
                case StartupStepTypeEnum.VerifyingSQLServices:
                    returnvalue = "Checking SQL Services"; break;

                case StartupStepTypeEnum.VerifyingMainDatabaseExists:
                    returnvalue = "Validating Database"; break;
                case StartupStepTypeEnum.CheckingPOSSetup:
                    returnvalue = "Checking Point-of-Sale Setup"; break;
                case StartupStepTypeEnum.Loaded:
                    returnvalue = "Success"; break;
                case StartupStepTypeEnum.LicenseChecking:
                    returnvalue = "Checking License"; break;
                case StartupStepTypeEnum.CheckingSetupFiles:
                    returnvalue = "Verifying Setup Files"; break;
                case StartupStepTypeEnum.PerformingDatabaseUpdate:
                    returnvalue = "Update Database"; break;
                case StartupStepTypeEnum.CheckingForApplicationUpdate:
                    returnvalue = "Checking for Application Update"; break;
                default:
                    returnvalue = "Loading";
                    break;
            }

            return returnvalue;
        }
    }

    public StartupStepTypeEnum StepType { get; set; }

    /// <summary>
    /// Assigning either true or false ends the step. Each assignment overwrites EndTime, so the
    /// last one decides Duration.
    /// </summary>
    public bool Success
    {
        get
        {
            return success;
        }

        set
        {
            success = value;
            EndTime = DateTime.Now;
        }
    }
}
