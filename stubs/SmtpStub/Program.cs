// Stand-in for the outside SMTP relay that the program sends through, for runs and tests on this
// machine's loopback. It is not the relay: it listens on 127.0.0.1:<port>, offers STARTTLS with a
// self-signed certificate for localhost that it writes to <folder>/localhost.pem, lets in every
// login (printing the user name), saves each mail's raw message as a .eml file in <folder>, and
// prints one line a mail with its envelope sender and recipients.
// Start: dotnet run --project stubs/SmtpStub -- <port> <folder>
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace SmtpStub
{
    class FolderMessageStore : MessageStore
    {
        public string Folder { get; set; }

        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            string path = Path.Combine(Folder, string.Format("{0:yyyyMMdd-HHmmss}-{1:N}.eml", DateTime.Now, Guid.NewGuid()));
            await File.WriteAllBytesAsync(path, buffer.ToArray(), cancellationToken);
            Console.WriteLine(string.Format("mail from={0} to={1} saved={2}", transaction.From.AsAddress(), string.Join(",", transaction.To.Select(to => to.AsAddress())), path));
            return SmtpResponse.Ok;
        }
    }

    class Program
    {
        static async Task Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string folder = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(folder);

            CertificateRequest request = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            File.WriteAllText(Path.Combine(folder, "localhost.pem"), certificate.ExportCertificatePem());

            ISmtpServerOptions options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(endpoint => endpoint.Endpoint(new IPEndPoint(IPAddress.Loopback, port)).Certificate(certificate))
                .Build();
            SmtpServer.ComponentModel.ServiceProvider services = new SmtpServer.ComponentModel.ServiceProvider();
            services.Add(new FolderMessageStore() { Folder = folder });
            services.Add(new DelegatingUserAuthenticator((user, password) =>
            {
                Console.WriteLine(string.Format("login user={0}", user));
                return true;
            }));

            Console.WriteLine(string.Format("listening on 127.0.0.1:{0}, saving to {1}", port, folder));
            await new SmtpServer.SmtpServer(options, services).StartAsync(CancellationToken.None);
        }
    }
}
