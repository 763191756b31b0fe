// Stand-in for the parts of Windows PowerShell's System.Management.Automation that the cmdlets
// use: the cmdlet base class with its output streams, the attributes, verbs and error records.
// The management shell (Shell/) binds named parameters and runs a cmdlet through it.
using System;
using System.Collections.Generic;

namespace System.Management.Automation
{
    /// <summary>
    /// Has only a few of the real ErrorCategory members; names such as ObjectNotFound or
    /// PermissionDenied are missing here.
    /// </summary>
    public enum ErrorCategory
    {
        NotSpecified = 0,
        InvalidArgument = 5,
        InvalidOperation = 8,
        InvalidResult = 9,
        NotInstalled = 11,
        ResourceUnavailable = 13,
        ResourceExists = 14
    }

    public class ErrorRecord
    {
        public ErrorRecord(Exception exception, string errorId, ErrorCategory errorCategory, object targetObject)
        {
            Exception = exception;
            FullyQualifiedErrorId = errorId;
            Category = errorCategory;
            TargetObject = targetObject;
        }

        public Exception Exception { get; private set; }
        public string FullyQualifiedErrorId { get; private set; }
        public ErrorCategory Category { get; private set; }
        public object TargetObject { get; private set; }

        public override string ToString()
        {
            // Real PowerShell's ErrorRecord.ToString gives only the message; the CategoryInfo and
            // FullyQualifiedErrorId lines come from the host's error view. The real record also
            // exposes CategoryInfo, not a bare Category.
            return Exception.Message + "\n    + CategoryInfo: " + Category + "\n    + FullyQualifiedErrorId: " + FullyQualifiedErrorId;
        }
    }

    /// <summary>Thrown by ThrowTerminatingError: the pipeline stops with this record.</summary>
    public class PipelineStoppedException : Exception
    {
        public PipelineStoppedException(ErrorRecord record) : base(record.Exception.Message, record.Exception)
        {
            ErrorRecord = record;
        }

        public ErrorRecord ErrorRecord { get; private set; }
    }

    /// <summary>What a cmdlet wrote, kept in order so the shell (or a test) can read it back.</summary>
    public class CommandOutput
    {
        public readonly List<object> Objects = new List<object>();
        public readonly List<string> Warnings = new List<string>();
        public readonly List<ErrorRecord> Errors = new List<ErrorRecord>();
    }

    public abstract class Cmdlet
    {
        private CommandOutput _output = new CommandOutput();

        public CommandOutput Output
        {
            get { return _output; }
        }

        /// <summary>Answer to ShouldProcess; false stands for -WhatIf.</summary>
        public bool WhatIf { get; set; }

        protected virtual void BeginProcessing() { }
        protected virtual void ProcessRecord() { }
        protected virtual void EndProcessing() { }

        /// <summary>Runs the cmdlet once, as the shell does for one pipeline record.</summary>
        public CommandOutput Invoke()
        {
            BeginProcessing();
            ProcessRecord();
            EndProcessing();
            return _output;
        }

        /// <summary>
        /// Ignores the target and -Confirm. The real ShouldProcess asks the runtime, which under
        /// -WhatIf prints a "What if:" line and may prompt the user under -Confirm.
        /// </summary>
        public bool ShouldProcess(string target)
        {
            return !WhatIf;
        }

        public void WriteObject(object sendToPipeline)
        {
            _output.Objects.Add(sendToPipeline);
        }

        public void WriteWarning(string text)
        {
            _output.Warnings.Add(text);
        }

        public void WriteError(ErrorRecord errorRecord)
        {
            _output.Errors.Add(errorRecord);
        }

        public void ThrowTerminatingError(ErrorRecord errorRecord)
        {
            throw new PipelineStoppedException(errorRecord);
        }
    }

    public abstract class PSCmdlet : Cmdlet
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CmdletAttribute : Attribute
    {
        public CmdletAttribute(string verbName, string nounName)
        {
            VerbName = verbName;
            NounName = nounName;
        }

        public string VerbName { get; private set; }
        public string NounName { get; private set; }
        public bool SupportsShouldProcess { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public sealed class ParameterAttribute : Attribute
    {
        public ParameterAttribute()
        {
            Position = int.MinValue;
        }

        public bool Mandatory { get; set; }
        public int Position { get; set; }
        public bool ValueFromPipeline { get; set; }
        public string ParameterSetName { get; set; }
    }

    /// <summary>
    /// The real base class declares a protected Validate(object arguments, EngineIntrinsics
    /// engineIntrinsics) and reports failures as validation metadata errors, not as
    /// ArgumentException.
    /// </summary>
    public abstract class ValidateArgumentsAttribute : Attribute
    {
        /// <summary>Throws when the bound value is not valid.</summary>
        public abstract void Validate(string parameterName, object value);
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ValidateNotNullAttribute : ValidateArgumentsAttribute
    {
        public override void Validate(string parameterName, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(parameterName, "Cannot validate argument on parameter '" + parameterName + "'. The argument is null.");
            }
        }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ValidateNotNullOrEmptyAttribute : ValidateArgumentsAttribute
    {
        public override void Validate(string parameterName, object value)
        {
            // Only null and the empty string fail; real PowerShell also rejects empty collections
            // and null or empty elements.
            if (value == null || value as string == "")
            {
                throw new ArgumentException("Cannot validate argument on parameter '" + parameterName + "'. The argument is null or empty.", parameterName);
            }
        }
    }

    public static class VerbsCommon
    {
        public const string Get = "Get";
        public const string New = "New";
        public const string Remove = "Remove";
        public const string Set = "Set";
    }

    public static class VerbsLifecycle
    {
        public const string Install = "Install";
        public const string Uninstall = "Uninstall";
        public const string Enable = "Enable";
        public const string Disable = "Disable";
        public const string Start = "Start";
    }

    public static class VerbsDiagnostic
    {
        public const string Test = "Test";
    }
}
