namespace ZentaRio.Bridge;

/// <summary>
/// Carries a <see cref="MailPlanner"/> plan out: the <see cref="LaunchPlan"/>
/// as a process start, the <see cref="MapiPlan"/> as the MAPI send, and what
/// goes wrong as an <see cref="ErrorInfo"/>.
/// </summary>
internal static class MailOpener
{
    /// <summary>The one place a plan is carried out; null when it was carried out.</summary>
    /// <param name="system">The environment used for the MAPI send and the program start.</param>
    /// <param name="attachment">The full path of the attached document.</param>
    /// <param name="log">Where the carrying-out's account goes.</param>
    public static ErrorInfo? Open(IMailSystem system, string attachment, ILogLines log)
    {
        // Planning and carrying out are kept apart so the planner can be exercised without
        // starting anything.
        var plan = MailPlanner.Plan(system, attachment, log);

        switch (plan)
        {
            case LaunchPlan launch:
            {
                    var file = MailPlanner.FileNameOf(launch.Executable);
                    log.Line($"mail: strategy {launch.Client}: starting {file}");
                    try
                    {
                        system.Start(launch.Executable, launch.Arguments);
                    }
                    catch (Exception exception)
                    {
                        // Only the exception's type is logged, while its message goes to the user
                        // in the returned error.
                        log.Line($"mail: {file} did not start: {exception.GetType().Name}");
                        return new ErrorInfo(
                            ErrorCode.MailUnavailable,
                            $"{file} could not be started: {exception.Message}");
                    }

                    log.Line($"mail: {file} started");
                    return null;
                }

            case MapiPlan mapi:
            {
                    log.Line($"mail: strategy MAPI of '{mapi.Client}'");
                    MapiOutcome result;
                    try
                    {
                        result = system.SendWithMapi(attachment);
                    }
                    catch (Exception exception)
                    {
                        log.Line($"mail: MAPISendMailW failed: {exception.GetType().Name}");
                        return new ErrorInfo(
                            ErrorCode.MailUnavailable,
                            $"MAPI of '{mapi.Client}' cannot be used: {exception.Message}");
                    }

                    // A compose window still open is taken as success, since its outcome is not
                    // yet known.
                    log.Line($"mail: MAPISendMailW: {(result.IsStillOpen ? "window still open" : result.Code.ToString())}");

                    // 0 is success, 1 the user's abort of the composition.
                    if (!result.IsStillOpen && result.Code is not (0 or 1))
                    {
                        return new ErrorInfo(
                            ErrorCode.MailUnavailable,
                            $"the mail client '{mapi.Client}' refused the message: MAPI error {result.Code}");
                    }

                    return null;
                }

            case NoMailPlan none:
                log.Line("mail: strategy none: " + none.Detail);
                return new ErrorInfo(ErrorCode.MailUnavailable, none.Detail);

            default:
                // Reached only by a plan type the switch does not know, which is a program error
                // rather than a mail failure.
                throw new InvalidOperationException("unknown mail plan");
        }
    }
}
