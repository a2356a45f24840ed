/*
 * Gives a policy's PowerShell run a host whose UI forwards what scripts write to an AmpReader.
 * Normal and colored text become OnDisplayMessage calls with a color name or an empty string,
 * error lines become OnException calls, and warning, verbose and debug lines carry a prefix.
 * Progress, exit requests and application notifications are dropped, and reads, prompts and nested
 * prompts throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;

namespace Bralalin
{
    /// <summary>
    /// The PowerShell host of a policy run: what the scripts write to the host goes to the
    /// AmpReader. The agent runs unattended, so nothing can be read or prompted for.
    /// </summary>
    public class AgentPSHost : PSHost
    {
        /// <summary>
        /// Set once per host object, so InstanceId stays the same for the host's whole life.
        /// </summary>
        private readonly Guid m_instanceId = Guid.NewGuid();
        private readonly AgentPSHostUI m_ui;

        public AgentPSHost(AmpReader reader)
        {
            m_ui = new AgentPSHostUI(reader);
        }

        public override string Name => "AgentPSHost";
        public override Version Version => new Version(1, 0);
        public override Guid InstanceId => m_instanceId;
        public override PSHostUserInterface UI => m_ui;
        public override CultureInfo CurrentCulture => CultureInfo.CurrentCulture;
        public override CultureInfo CurrentUICulture => CultureInfo.CurrentUICulture;

        /// <summary>
        /// An exit code a script asks for is discarded; nothing here ends the run or records it.
        /// </summary>
        public override void SetShouldExit(int exitCode)
        {
        }

        public override void EnterNestedPrompt() => throw new NotSupportedException("The agent has no nested prompt.");
        public override void ExitNestedPrompt() => throw new NotSupportedException("The agent has no nested prompt.");

        public override void NotifyBeginApplication()
        {
        }

        public override void NotifyEndApplication()
        {
        }

        private class AgentPSHostUI : PSHostUserInterface
        {
            private const string UNATTENDED = "The agent runs unattended and cannot read input.";
            private readonly AmpReader m_reader;

            public AgentPSHostUI(AmpReader reader)
            {
                m_reader = reader;
            }

            /// <summary>
            /// Code that reads RawUI gets null, so there is no window size, cursor or key input.
            /// </summary>
            public override PSHostRawUserInterface RawUI => null;

            public override void Write(string value) => m_reader.OnDisplayMessage(string.Empty, value);
            /// <summary>
            /// Only the foreground color reaches the reader, as its enum name such as "Red"; the
            /// background color is dropped.
            /// </summary>
            public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value) => m_reader.OnDisplayMessage(foregroundColor.ToString(), value);
            /// <summary>
            /// This makes the same call as Write and adds no newline, so Write and WriteLine of the
            /// same text look alike to the reader.
            /// </summary>
            public override void WriteLine(string value) => m_reader.OnDisplayMessage(string.Empty, value);
            /// <summary>
            /// Error lines go to OnException as a plain string, not to the display path.
            /// </summary>
            public override void WriteErrorLine(string value) => m_reader.OnException(value);
            public override void WriteWarningLine(string message) => m_reader.OnDisplayMessage(ConsoleColor.Yellow.ToString(), "WARNING: " + message);
            public override void WriteVerboseLine(string message) => m_reader.OnDisplayMessage(string.Empty, "VERBOSE: " + message);
            public override void WriteDebugLine(string message) => m_reader.OnDisplayMessage(string.Empty, "DEBUG: " + message);

            public override void WriteProgress(long sourceId, ProgressRecord record)
            {
            }

            /// <summary>
            /// A script that asks for input fails at once with this exception instead of waiting
            /// for an answer.
            /// </summary>
            public override string ReadLine() => throw new NotSupportedException(UNATTENDED);
            public override SecureString ReadLineAsSecureString() => throw new NotSupportedException(UNATTENDED);
            public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions) => throw new NotSupportedException(UNATTENDED);
            public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName) => throw new NotSupportedException(UNATTENDED);
            public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options) => throw new NotSupportedException(UNATTENDED);
            public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice) => throw new NotSupportedException(UNATTENDED);
        }
    }
}
