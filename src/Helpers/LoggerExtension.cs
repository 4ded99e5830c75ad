/*
 * Adds Write overloads to a Serilog logger that filter events by level and then route them either
 * around Sentry or through it. The overloads that take isDebug write Verbose, Debug and
 * Information only when isDebug is true and pass every other level on. The overloads without
 * isDebug write only Warning, Error and Fatal and drop lower levels without notice. Every path
 * ends in the private WriteLogger pair, which sends Verbose through Warning via WithoutSentry and
 * writes Error and other levels on the logger itself.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Plugin.Sdk.Extensions;
using System;

namespace Plugin.App.Helpers
{
    public static class LoggerExtension
    {
        /// <summary>
        /// The attribute marks messageTemplate as a Serilog message template, so analyzers can
        /// check its placeholders against args.
        /// </summary>
        [MessageTemplateFormatMethod("messageTemplate")]
        public static void Write(this ILogger logger, LogEventLevel level, bool isDebug, string messageTemplate,
            params object[] args)
        {
            switch (level)
            {
                case LogEventLevel.Verbose:
                case LogEventLevel.Debug:
                case LogEventLevel.Information:
                {
                    // When isDebug is false these three levels are dropped entirely, not raised or
                    // lowered.
                    if (isDebug)
                    {
                        logger.WriteLogger(level, messageTemplate, args);
                    }

                    break;
                }
                // Warning, Error, Fatal and any other level value reach WriteLogger whatever
                // isDebug is.
                default:
                    logger.WriteLogger(level, messageTemplate, args);
                    break;
            }
        }

        [MessageTemplateFormatMethod("messageTemplate")]
        public static void Write(this ILogger logger, LogEventLevel level, string messageTemplate,
            params object[] args)
        {
            // There is no default branch, so Verbose, Debug and Information passed to this
            // overload are discarded.
            switch (level)
            {
                case LogEventLevel.Warning:
                case LogEventLevel.Error:
                case LogEventLevel.Fatal:
                {
                    logger.WriteLogger(level, messageTemplate, args);
                    break;
                }
            }
        }

        /// <summary>
        /// Filters the same way as the first isDebug overload, with an exception attached to the
        /// event.
        /// </summary>
        [MessageTemplateFormatMethod("messageTemplate")]
        public static void Write(this ILogger logger, LogEventLevel level, bool isDebug, Exception exception,
            string? messageTemplate, params object[]? args)
        {
            switch (level)
            {
                case LogEventLevel.Verbose:
                case LogEventLevel.Debug:
                case LogEventLevel.Information:
                {
                    if (isDebug)
                    {
                        logger.WriteLogger(level, exception, messageTemplate, args);
                    }

                    break;
                }
                default:
                    logger.WriteLogger(level, exception, messageTemplate, args);
                    break;
            }
        }

        [MessageTemplateFormatMethod("messageTemplate")]
        public static void Write(this ILogger logger, LogEventLevel level, Exception exception, string? messageTemplate,
            params object[]? args)
        {
            // Filters the same way as the other overload without isDebug: only Warning, Error and
            // Fatal are written, with the exception attached.
            switch (level)
            {
                case LogEventLevel.Warning:
                case LogEventLevel.Error:
                case LogEventLevel.Fatal:
                {
                    logger.WriteLogger(level, exception, messageTemplate, args);
                    break;
                }
            }
        }

        /// <summary>
        /// Levels below Error skip Sentry. Error goes to Sentry. Fatal falls into default and is
        /// written at its own level, through Sentry.
        /// </summary>
        private static void WriteLogger(this ILogger logger, LogEventLevel level, string messageTemplate,
            params object[] args)
        {
            switch (level)
            {
                case LogEventLevel.Verbose:
                    logger.WithoutSentry().Verbose(messageTemplate, args);
                    break;
                case LogEventLevel.Debug:
                    logger.WithoutSentry().Debug(messageTemplate, args);
                    break;
                case LogEventLevel.Information:
                    logger.WithoutSentry().Information(messageTemplate, args);
                    break;
                case LogEventLevel.Warning:
                    logger.WithoutSentry().Warning(messageTemplate, args);
                    break;
                case LogEventLevel.Error:
                    logger.Error(messageTemplate, args);
                    break;
                default:
                    // Serilog's ILogger.Write instance method takes precedence over these
                    // extension overloads, so this call does not recurse back into the level
                    // filter.
                    logger.Write(level, messageTemplate, args);
                    break;
            }
        }

        /// <summary>
        /// Same routing as the overload without an exception: Fatal is logged at its own level, and
        /// only Error and default reach Sentry.
        /// </summary>
        private static void WriteLogger(this ILogger logger, LogEventLevel level, Exception exception,
            string? messageTemplate, params object[]? args)
        {
            switch (level)
            {
                case LogEventLevel.Verbose:
                    logger.WithoutSentry().Verbose(exception, messageTemplate, args);
                    break;
                case LogEventLevel.Debug:
                    logger.WithoutSentry().Debug(exception, messageTemplate, args);
                    break;
                case LogEventLevel.Information:
                    logger.WithoutSentry().Information(exception, messageTemplate, args);
                    break;
                case LogEventLevel.Warning:
                    logger.WithoutSentry().Warning(exception, messageTemplate, args);
                    break;
                case LogEventLevel.Error:
                    logger.Error(exception, messageTemplate, args);
                    break;
                default:
                    // As in the overload above, the instance Write method is chosen here, so there
                    // is no recursion.
                    logger.Write(level, exception, messageTemplate, args);
                    break;
            }
        }
    }
}
