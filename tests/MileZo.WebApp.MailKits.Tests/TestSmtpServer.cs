using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;
namespace MileZo.WebApp.MailKits.Tests;
/// <summary>
/// The NuGet package SmtpServer, started in-process on a free loopback port; it keeps what arrives
/// and the logins it sees. It is no IDisposable, since the server disposes its store and
/// authenticator after each use.
/// </summary>
public sealed class TestSmtpServer : MessageStore, IUserAuthenticator, IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private int _sessions;

    public TestSmtpServer(X509Certificate? certificate = null)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        this.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(builder =>
            {
                builder.Endpoint(new IPEndPoint(IPAddress.Loopback, this.Port)).AllowUnsecureAuthentication(true);
                if (certificate != null)
                {
                    builder.Certificate(certificate);
                }
            })
            .Build();
        var provider = new SmtpServer.ComponentModel.ServiceProvider();
        provider.Add((IMessageStore)this);
        provider.Add((IUserAuthenticator)this);
        var server = new SmtpServer.SmtpServer(options, provider);
        server.SessionCreated += (_, _) => Interlocked.Increment(ref this._sessions);
        // The listener is started before StartAsync first yields, so the port is open on return.
        _ = server.StartAsync(this._stop.Token);
    }

    public int Port { get; }

    public int Sessions => this._sessions;

    public ConcurrentQueue<(List<string> Recipients, MimeMessage Message, bool Secure)> Received { get; } = new();

    public ConcurrentQueue<(string User, string Password)> Logins { get; } = new();

    public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        var recipients = transaction.To.Select(mailbox => $"{mailbox.User}@{mailbox.Host}").ToList();
        this.Received.Enqueue((recipients, MimeMessage.Load(new MemoryStream(buffer.ToArray())), context.Pipe.IsSecure));
        return Task.FromResult(SmtpResponse.Ok);
    }

    public Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken cancellationToken)
    {
        this.Logins.Enqueue((user, password));
        return Task.FromResult(true);
    }

    public ValueTask DisposeAsync()
    {
        this._stop.Cancel();
        return ValueTask.CompletedTask;
    }
}
