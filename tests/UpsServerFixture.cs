using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

/// <summary>Starts the UPS stand-in (stubs/UpsServer) in the test process and points UPS_TEST_HOST at it.</summary>
public sealed class UpsServerFixture : IDisposable
{
	private readonly HttpListener listener;

	public UpsServerFixture()
	{
		int port = FreePort();
		listener = UpsServer.Server.Start(port);
		Environment.SetEnvironmentVariable("UPS_TEST_HOST", "http://127.0.0.1:" + port);
	}

	/// <summary>A TCP port on 127.0.0.1 that nothing listens on.</summary>
	internal static int FreePort()
	{
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		return port;
	}

	public void Dispose()
	{
		listener.Close();
	}
}

[CollectionDefinition("UPS")]
public sealed class UpsCollection : ICollectionFixture<UpsServerFixture>
{
}
