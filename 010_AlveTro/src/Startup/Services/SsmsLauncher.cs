/*
 * Carries a detection status, with an optional version and install path.
 */
using System;
using Microsoft.Extensions.Logging;

namespace AlveTro.Startup.Services
{
    public record SsmsInfo(SsmsDetectionStatus Status, string? Version, string? InstallPath);
}
