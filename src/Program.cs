/*
 * Sends one email built from a text file and records the run in a log file. Main turns key=value
 * arguments into the command, path and process properties and calls SendMail. SendMail reads the
 * file named by command inside path, parses its header lines into a dictionary and hands that to
 * SetMailAddress and SetAttachments before sending over SMTP. Each step appends timestamped text
 * to Log through LogMaker, and SendMail's finally block writes it once with WriteLog, so any text
 * logged before a failure still reaches disk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.IO;
using System.Text.RegularExpressions;


namespace EvsaNor
{
    class Program
    {
        /// <summary>
        /// Name of the email file, looked up inside FolderPath; empty when no command= argument was
        /// given.
        /// </summary>
        public string Command { get; set; }
        /// <summary>
        /// Folder holding the email file and the log subfolder; an empty string makes both paths
        /// relative to the working directory.
        /// </summary>
        public string FolderPath { get; set; }
        /// <summary>
        /// Only echoed into the log; nothing else reads it.
        /// </summary>
        public string Process { get; set; }
        /// <summary>
        /// Text gathered by LogMaker during one run and written to disk in one piece by WriteLog.
        /// </summary>
        public string Log { get; set; }

        private void SendMail()
        {
            try
            {
                string ver = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                LogMaker("============= Log Starts Here ============");
                LogMaker("evsanor-smtp2go.exe v" + ver + "\nMachine Name - " + Environment.MachineName + "\ncommand=" + Command + " path=" + FolderPath + " process=" + Process);
                // The early return still runs the finally block, so this message reaches the log
                // file.
                if (Command == "")
                {
                    LogMaker("Email config file missing");
                    return;
                }

                // Everything before the first "body=" is header lines and all the text after it is the
                // body. A file without "body=" makes configAndBody[1] throw, and the catch below
                // logs it.
                string[] configAndBody = File.ReadAllText(Path.Combine(FolderPath, Command)).Split(new string[] { "body=" }, 2, StringSplitOptions.None);
                string emailConfigStr = configAndBody[0];
                string emailBody = configAndBody[1];
                // Splits on any line-ending style, so Windows, old Mac and Unix files parse the
                // same.
                string[] arrConfig = Regex.Split(emailConfigStr, "\r\n|\r|\n");

                Dictionary<string, string> emailConfig = new Dictionary<string, string>();
                foreach (string prop in arrConfig)
                {
                    // Blank lines are skipped; a non-blank line without '=' makes pair[1] throw,
                    // which abandons the send through the outer catch.
                    if (prop != "")
                    {
                        string[] pair = prop.Split(new char[] { '=' }, 2);
                        string keyName = pair[0].Replace(" ", "");
                        // A repeated key is joined with a comma, newest value first: to=a then
                        // to=b gives "b,a". The value is all the text after the first '=', and
                        // spaces are removed from the key only.
                        emailConfig[keyName] = (emailConfig.ContainsKey(keyName)) ? pair[1] + "," + emailConfig[keyName] : pair[1];

                    }
                }

                // from and subject must both be present; a missing key throws KeyNotFoundException
                // and nothing is sent. The cleaned sender goes under its own key, so the dump
                // below shows both forms.
                emailConfig["fromFiltered"] = StringCheck(emailConfig["from"]);
                LogMaker(emailConfig);
                string username = "SMTP_USERNAME";
                string password = "SMTP_PASSWORD";
                string host = Environment.GetEnvironmentVariable("SMTP_HOST") ?? "mail.smtp2go.com";
                // Port defaults to 587 when SMTP_PORT is unset; a non-numeric value throws and is
                // logged by the catch.
                int port = int.Parse(Environment.GetEnvironmentVariable("SMTP_PORT") ?? "587");

                using SmtpClient client = new SmtpClient(host, port);
                client.Credentials = new NetworkCredential(username, password);
                client.EnableSsl = true;

                using MailMessage mail = new MailMessage()
                {
                    From = new MailAddress(emailConfig["fromFiltered"]),
                    Subject = emailConfig["subject"],
                    Body = emailBody
                };
                // Both helpers log their own errors, so sending continues with whatever recipients
                // and attachments were added before a failure.
                SetMailAddress(mail, emailConfig);
                if (emailConfig.ContainsKey("attachment")) { SetAttachments(mail, emailConfig["attachment"]); }
                Console.WriteLine("Sending Mail...");
                LogMaker("Sending Mail...");
                client.Send(mail);
                Console.WriteLine("Email Sent Successfully.");
                LogMaker("Email Sent Successfully.");
                return;
            }
            catch (Exception ex)
            {
                LogMaker(string.Format("{0} Exception caught in send mail function.", ex));
            }
            finally
            {
                WriteLog(Log);
            }
        }


        private void LogMaker(Object obj)
        {
            // yyyy-MM-dd HH:mm:ss
            try
            {
                // Strings become one timestamped line and any Dictionary<,> one timestamped
                // key=value line per entry; other types add nothing. A null obj throws here and
                // the catch records the exception instead.
                bool isString = obj.GetType() == typeof(String);
                string appendLog = "";
                Type tp = obj.GetType();

                if (isString)
                {
                    appendLog = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}\n", DateTime.Now, obj);
                }
                else if (tp.IsGenericType && tp.GetGenericTypeDefinition() == typeof(Dictionary<,>))
                {
                    foreach (DictionaryEntry pair in (IDictionary)obj)
                    {
                        appendLog += string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}={2}\n", DateTime.Now, pair.Key, pair.Value);
                    }
                }
                Log += appendLog;
            }
            catch (Exception ex)
            {
                // No timestamp or newline is added, so the next entry continues on the same line.
                Log += string.Format("Exception while making log - {0}", ex);
            }
        }

        private string StringCheck(string str)
        {
            try
            {
                Match match = Regex.Match(str, "\".*?\"");
                string unquoted = Regex.Replace(str, "\".*?\"", "");

                // \s + matches one whitespace followed by at least one space, so a single space
                // survives while longer runs are removed.
                unquoted = Regex.Replace(unquoted, @"(\s +|&|'|,|\(|\)|<|>|#)", "");
                string res = string.Format("{0} {1}", match, unquoted);
                res = res.Trim();
                return res;
            }
            catch (Exception ex)
            {
                LogMaker(string.Format("Exception while stringcheck - {0}", ex));
                // An empty result makes new MailAddress in SendMail throw, so the send is
                // abandoned and logged.
                return "";
            }
        }

        private void WriteLog(string log)
        {
            try
            {
                // The log folder must already exist under FolderPath. Any failure here is
                // swallowed, so logging never stops the run.
                string path = Path.Combine(FolderPath, @"log/email.txt");
                if (!File.Exists(path))
                {
                    using (StreamWriter sw = File.CreateText(path))
                    {
                        // A new file gets no leading newline; appended runs start with one, so
                        // runs are separated by a blank line.
                        sw.Write(log + "\n");
                        sw.Close();
                    }
                }
                else
                {
                    using (StreamWriter sw = File.AppendText(path))
                    {
                        sw.Write("\n" + log + "\n");
                        sw.Close();
                    }
                }
            }
            catch { }
        }

        private void SetAttachments(MailMessage mail, string attachment)
        {
            try
            {
                foreach (string att in attachment.Split(','))
                {
                    if (att != "")
                    {
                        string attName = Path.GetFileName(att);
                        // Relative paths are resolved against the working directory, not
                        // FolderPath. The first file that fails skips all later ones.
                        Attachment mailAttachment = new Attachment(Path.Combine(Directory.GetCurrentDirectory(), att));
                        // Recipients see only the base file name, not the path used to read it.
                        mailAttachment.Name = attName;
                        mail.Attachments.Add(mailAttachment);
                    }
                }
            }
            catch (Exception ex)
            {
                LogMaker(string.Format("{0} Exception caught.", ex));
            }

        }

        private void SetMailAddress(MailMessage mail, Dictionary<string, string> emailConfig)
        {
            try
            {
                // Fields are handled in this order; one bad address stops all remaining items and
                // fields, while addresses already added stay on the message.
                foreach (string field in new string[] { "to", "cc", "bcc", "replyto" })
                {
                    if (emailConfig.ContainsKey(field))
                    {
                        foreach (string item in emailConfig[field].Split(','))
                        {
                            if (item != "")
                            {
                                MailAddress ma = new MailAddress(item);
                                switch (field)
                                {
                                    case "to":
                                        mail.To.Add(ma);
                                        break;
                                    case "cc":
                                        mail.CC.Add(ma);
                                        break;
                                    case "bcc":
                                        mail.Bcc.Add(ma);
                                        break;
                                    case "replyto":
                                        mail.ReplyToList.Add(ma);
                                        break;
                                    default:
                                        mail.To.Add(ma);
                                        break;
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                LogMaker(string.Format("Exception while setting mail Address - {0}", ex));
            }
        }

        static void Main(string[] args)
        {
            Dictionary<string, string> commandPair = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                // Each argument is split on every '=', so a value containing '=' keeps only its
                // text before the next '='; an argument without '=' throws out of Main before
                // anything is logged. A repeated key keeps its last value.
                string[] pair = args[i].Split('=');
                commandPair[pair[0]] = pair[1];
            }

            new Program()
            {
                // Missing arguments become empty strings, which SendMail treats as no email file.
                Command = commandPair.ContainsKey("command") ? commandPair["command"] : "",
                FolderPath = commandPair.ContainsKey("path") ? commandPair["path"] : "",
                Process = commandPair.ContainsKey("process") ? commandPair["process"] : ""
            }.SendMail();
        }
    }
}
