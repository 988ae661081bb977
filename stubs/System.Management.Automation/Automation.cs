/*
 * Stand-in for Windows PowerShell 5.1's System.Management.Automation, which exists only on Windows
 * and which no served package runs on Mono. It holds just the members the launcher calls. It keeps
 * the variables it is given but cannot run a script: Invoke ends the pipeline Failed with a
 * NotSupportedException, and ParseInput returns no tokens and no errors.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Threading;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public enum PSInvocationState { NotStarted, Running, Stopping, Stopped, Completed, Failed, Disconnected }

    public sealed class PSInvocationStateInfo
    {
        public PSInvocationState State { get; internal set; }
        public Exception Reason { get; internal set; }
    }

    public sealed class InvocationInfo
    {
        /// <summary>
        /// Always empty in this stub; PowerShell fills it with the script position of the record.
        /// </summary>
        public string PositionMessage { get { return ""; } }
    }

    public class ErrorRecord
    {
        public string ScriptStackTrace { get { return ""; } }
        public InvocationInfo InvocationInfo { get { return new InvocationInfo(); } }
    }

    public sealed class PSDataStreams
    {
        public Collection<ErrorRecord> Error { get; } = new Collection<ErrorRecord>();
    }

    public sealed class SessionStateProxy
    {
        internal readonly Hashtable Variables = new Hashtable(StringComparer.OrdinalIgnoreCase);
        public void SetVariable(string name, object value) { Variables[name] = value; }
    }

    public sealed class PowerShell : IDisposable
    {
        private string script = "";
        public Runspace Runspace { get; set; }
        public PSInvocationStateInfo InvocationStateInfo { get; } = new PSInvocationStateInfo();
        public PSDataStreams Streams { get; } = new PSDataStreams();
        public static PowerShell Create() { return new PowerShell(); }
        public PowerShell AddScript(string text) { script += text; return this; }
        /// <summary>
        /// Returns nothing, unlike PowerShell's Invoke, which returns the pipeline's output as a
        /// collection.
        /// </summary>
        public void Invoke()
        {
            InvocationStateInfo.State = PSInvocationState.Failed;
            InvocationStateInfo.Reason = new NotSupportedException("Running the script (" + script.Length + " characters) needs Windows PowerShell 5.1, which this machine does not have.");
        }
        public void Dispose() { }
    }
}

namespace System.Management.Automation.Runspaces
{
    public enum PSThreadOptions { Default, UseNewThread, ReuseThread, UseCurrentThread }

    public sealed class Runspace : IDisposable
    {
        [ThreadStatic] private static Runspace current;
        public static Runspace DefaultRunspace { get { return current; } set { current = value; } }
        public ApartmentState ApartmentState { get; set; }
        public PSThreadOptions ThreadOptions { get; set; }
        public SessionStateProxy SessionStateProxy { get; } = new SessionStateProxy();
        public void Open() { }
        public void Dispose() { }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace() { return new Runspace(); }
    }
}

namespace System.Management.Automation.Language
{
    public class Token { }

    public class ParseError
    {
        public string Message { get { return ""; } }
    }

    public static class Parser
    {
        /// <summary>
        /// Returns null where the real parser returns the script's syntax tree, so callers get no
        /// tree to walk.
        /// </summary>
        public static object ParseInput(string input, out Token[] tokens, out ParseError[] errors)
        {
            tokens = new Token[0];
            errors = new ParseError[0];
            return null;
        }
    }
}
