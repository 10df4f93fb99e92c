// Stand-in for the Windows Mobile messaging API (Microsoft.WindowsMobile.PocketOutlook and its
// MessageInterception namespace), which no package serves. It holds only the members that
// SMSParser calls. The phone is a folder, the device folder: $WM_DEVICE, else Device in the
// current directory. Rules/<rule name> there holds a registered rule's action and condition;
// Inbox/*.sms are the text messages that arrived, one a file: first line the sender, the rest
// the body.
using System;
using System.IO;
using System.Threading;

namespace Microsoft.WindowsMobile.PocketOutlook {
    public class Recipient {
        public Recipient(string name) {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class SmsMessage {
        public SmsMessage(string from, string body) {
            From = new Recipient(from);
            Body = body;
        }

        public Recipient From { get; private set; }
        public string Body { get; private set; }
    }
}

namespace Microsoft.WindowsMobile.PocketOutlook.MessageInterception {
    public enum InterceptionAction { Notify, NotifyAndDelete }
    public enum MessageProperty { Body }
    public enum MessagePropertyComparisonType { Contains }

    public class MessageCondition {
        public MessageProperty Property { get; set; }
        public MessagePropertyComparisonType ComparisonType { get; set; }
        public string ComparisonValue { get; set; }
        public bool CaseSensitive { get; set; }
    }

    public class MessageInterceptorEventArgs : EventArgs {
        public MessageInterceptorEventArgs(SmsMessage message) {
            Message = message;
        }

        public SmsMessage Message { get; private set; }
    }

    public delegate void MessageInterceptorEventHandler(object sender, MessageInterceptorEventArgs e);

    public class MessageInterceptor : IDisposable {
        private string _ApplicationId;
        private MessageInterceptorEventHandler _Received;
        private Thread _Checker;
        private volatile bool _Disposed;

        public MessageInterceptor() {
            MessageCondition = new MessageCondition();
        }

        /// <summary>
        /// Loads the rule registered under applicationId.
        /// </summary>
        public MessageInterceptor(string applicationId) : this() {
            _ApplicationId = applicationId;
            string[] rule = File.ReadAllLines(RulePath(applicationId));
            for (int i = 0; i < rule.Length; i++) {
                rule[i] = rule[i].Substring(rule[i].IndexOf('=') + 1);
            }
            InterceptionAction = (InterceptionAction)Enum.Parse(typeof(InterceptionAction), rule[0]);
            MessageCondition.Property = (MessageProperty)Enum.Parse(typeof(MessageProperty), rule[1]);
            MessageCondition.ComparisonType = (MessagePropertyComparisonType)Enum.Parse(typeof(MessagePropertyComparisonType), rule[2]);
            MessageCondition.CaseSensitive = bool.Parse(rule[3]);
            MessageCondition.ComparisonValue = rule[4];
        }

        public InterceptionAction InterceptionAction { get; set; }
        public MessageCondition MessageCondition { get; set; }

        /// <summary>
        /// The first handler starts checking the inbox on a background thread.
        /// </summary>
        public event MessageInterceptorEventHandler MessageReceived {
            add {
                _Received += value;
                if (_Checker == null) {
                    _Checker = new Thread(CheckInbox);
                    _Checker.IsBackground = true;
                    _Checker.Start();
                }
            }
            remove {
                _Received -= value;
            }
        }

        public static bool IsApplicationLauncherEnabled(string applicationId) {
            return File.Exists(RulePath(applicationId));
        }

        public void EnableApplicationLauncher(string applicationId) {
            _ApplicationId = applicationId;
            string rule = RulePath(applicationId);
            Directory.CreateDirectory(Path.GetDirectoryName(rule));
            File.WriteAllLines(rule, new string[] {
                "InterceptionAction=" + InterceptionAction,
                "Property=" + MessageCondition.Property,
                "ComparisonType=" + MessageCondition.ComparisonType,
                "CaseSensitive=" + MessageCondition.CaseSensitive,
                "ComparisonValue=" + MessageCondition.ComparisonValue });
        }

        public void DisableApplicationLauncher() {
            File.Delete(RulePath(_ApplicationId));
        }

        public void Dispose() {
            _Disposed = true;
        }

        private static string DevicePath() {
            return Environment.GetEnvironmentVariable("WM_DEVICE") ?? "Device";
        }

        private static string RulePath(string applicationId) {
            return Path.Combine(Path.Combine(DevicePath(), "Rules"), applicationId);
        }

        /// <summary>
        /// About every half second, hands each message in the inbox, in file-name order, whose
        /// body meets the condition to the handlers; with NotifyAndDelete its file is then deleted.
        /// </summary>
        private void CheckInbox() {
            while (!_Disposed) {
                string inbox = Path.Combine(DevicePath(), "Inbox");
                string[] files = Directory.Exists(inbox) ? Directory.GetFiles(inbox, "*.sms") : new string[0];
                Array.Sort(files, StringComparer.Ordinal);
                StringComparison comparison = MessageCondition.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                foreach (string file in files) {
                    string[] lines = File.ReadAllLines(file);
                    string body = string.Join("\n", lines, 1, lines.Length - 1);
                    if (_Disposed || body.IndexOf(MessageCondition.ComparisonValue, comparison) < 0) {
                        continue;
                    }
                    _Received(this, new MessageInterceptorEventArgs(new SmsMessage(lines[0], body)));
                    if (InterceptionAction == InterceptionAction.NotifyAndDelete) {
                        File.Delete(file);
                    }
                }
                Thread.Sleep(500);
            }
        }
    }
}
