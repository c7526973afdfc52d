using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using MimeKit;
using Xunit;

namespace EvsaNor.Tests
{
    // Each test runs the built program as a user does, as its own process with key=value
    // arguments, in a fresh folder that holds log/; mail goes to the stand-in relay in stubs/.
    public class ProgramTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("evsanor-").FullName;
        private Process stub;
        private int port;

        public ProgramTests()
        {
            // RunProgram reads log/email.txt from here, so this folder is created before any run.
            Directory.CreateDirectory(Path.Combine(folder, "log"));
        }

        public void Dispose()
        {
            // stub stays null in tests that never call StartStub, and StopStub may already have
            // ended it, so Kill is only called on a live process.
            if (stub != null && !stub.HasExited)
            {
                stub.Kill();
            }
            Directory.Delete(folder, true);
        }

        private Process Start(string name, bool redirect, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = redirect };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, name + ".dll"));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            info.Environment["SMTP_HOST"] = "localhost";
            info.Environment["SMTP_PORT"] = port.ToString();
            info.Environment["SSL_CERT_FILE"] = Path.Combine(folder, "mail", "localhost.pem");
            return Process.Start(info);
        }

        private void StartStub()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            stub = Start("SmtpStub", true, port.ToString(), Path.Combine(folder, "mail"));
            // This polls every 100 ms. Once i reaches 300, which is about 30 seconds, the
            // exception filter no longer catches, so the SocketException escapes and fails the
            // test.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException) when (i < 300)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private string StopStub()
        {
            stub.Kill();
            return stub.StandardOutput.ReadToEnd();
        }

        private void Describe(string text)
        {
            // The description is written as key=value lines, and tests pass it to the program as
            // command=mail.txt.
            File.WriteAllText(Path.Combine(folder, "mail.txt"), text);
        }

        private string RunProgram(params string[] args)
        {
            using (Process program = Start("Program", false, args.Append("path=" + folder).ToArray()))
            {
                // WaitForExit returns false after 60 seconds, which fails the test instead of
                // letting it hang.
                Assert.True(program.WaitForExit(60000));
            }
            return File.ReadAllText(Path.Combine(folder, "log", "email.txt"));
        }

        private MimeMessage SingleMail()
        {
            // Assert.Single fails unless exactly one .eml file was saved.
            return MimeMessage.Load(Assert.Single(Directory.GetFiles(Path.Combine(folder, "mail"), "*.eml")));
        }

        private static string[] Attachments(MimeMessage mail)
        {
            // Each MimePart attachment becomes "filename:content", so two files compare as for
            // example {"a.txt:alpha", "b.txt:beta"}.
            return mail.Attachments.OfType<MimePart>().Select(part => part.FileName + ":" + new StreamReader(part.Content.Open()).ReadToEnd()).ToArray();
        }

        [Fact]
        public void RunLogKeepsAnEntryForEachRun()
        {
            RunProgram("process=first");
            string log = RunProgram("process=second");

            // The log grows across runs, so two runs must leave two banners and two missing-config
            // lines.
            Assert.Equal(2, Regex.Matches(log, "Log Starts Here").Count);
            Assert.Equal(2, Regex.Matches(log, "Email config file missing").Count);
            Assert.Contains(string.Format("command= path={0} process=first", folder), log);
            Assert.Contains(string.Format("command= path={0} process=second", folder), log);
        }

        [Fact]
        public void DescriptionWithoutBodyIsLoggedAndNotSent()
        {
            Describe("from=jane@example.com\nsubject=Hi\nto=bob@example.com\n");

            string log = RunProgram("command=mail.txt");

            Assert.Contains("Exception caught in send mail function.", log);
            Assert.DoesNotContain("Sending Mail...", log);
        }

        [Fact]
        public void SendJobDeliversTheDescribedMail()
        {
            StartStub();
            Describe("from=\"Jane Doe\" <jane@example.com>\nsubject=Sum: 2+2=4\nto=bob@example.com\nto=carol@example.com\n"
                + "cc=dave@example.com\nbcc=erin@example.com\nreplyto=frank@example.com\nbody=First line\nsomebody=else wrote this");

            string log = RunProgram("command=mail.txt");

            MimeMessage mail = SingleMail();
            MailboxAddress from = mail.From.Mailboxes.Single();
            Assert.Equal(new[] { "Jane Doe", "jane@example.com" }, new[] { from.Name, from.Address });
            Assert.Equal("Sum: 2+2=4", mail.Subject);
            Assert.Equal(new[] { "carol@example.com", "bob@example.com" }, mail.To.Mailboxes.Select(to => to.Address));
            Assert.Equal("dave@example.com", mail.Cc.Mailboxes.Single().Address);
            Assert.Equal("frank@example.com", mail.ReplyTo.Mailboxes.Single().Address);
            // Only the first body= line starts the body. The later somebody= line is expected as
            // plain body text and not as a key.
            Assert.Equal("First line\nsomebody=else wrote this", mail.TextBody.TrimEnd());
            Assert.Contains("erin@example.com", StopStub());
            Assert.EndsWith("Email Sent Successfully.", log.TrimEnd());
        }

        [Fact]
        public void AttachmentJobSendsTheListedFiles()
        {
            StartStub();
            File.WriteAllText(Path.Combine(folder, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(folder, "b.txt"), "beta");
            Describe("from=jane@example.com\nsubject=Files\nto=bob@example.com\nattachment=a.txt,b.txt\nbody=See the files.");

            RunProgram("command=mail.txt");

            Assert.Equal(new[] { "a.txt:alpha", "b.txt:beta" }, Attachments(SingleMail()));
        }

        [Fact]
        public void BadAddressAndMissingAttachmentAreLoggedAndTheMailStillGoes()
        {
            StartStub();
            File.WriteAllText(Path.Combine(folder, "a.txt"), "alpha");
            // The invalid address and the missing file should each be logged and dropped, while
            // the valid address and a.txt still go out.
            Describe("from=jane@example.com\nsubject=Hi\nto=bob@example.com,not an address\nattachment=a.txt,missing.txt\nbody=Hello");

            string log = RunProgram("command=mail.txt");

            Assert.Contains("Exception while setting mail Address", log);
            Assert.Contains("FileNotFoundException", log);
            Assert.EndsWith("Email Sent Successfully.", log.TrimEnd());
            MimeMessage mail = SingleMail();
            Assert.Equal("bob@example.com", mail.To.Mailboxes.Single().Address);
            Assert.Equal(new[] { "a.txt:alpha" }, Attachments(mail));
        }
    }
}
