// Stand-in for the TRIP agent (TBAGENT) and its TRIPsql engine, which can't be had here.
// It speaks the Toolkit's packet protocol on 127.0.0.1 and hands the SQL to SQLite.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TbAgent
{
	public class Agent
	{
		private TcpListener m_listener;
		private string m_user;
		private string m_password;
		private string m_database;

		public Agent(string user, string password, string database)
		{
			m_user = user;
			m_password = password;
			m_database = database;
		}

		// Starts listening; port 0 takes a free one. Returns the port.
		public int Start(int port)
		{
			m_listener = new TcpListener(IPAddress.Loopback, port);
			m_listener.Start();
			Thread t = new Thread(AcceptLoop);
			t.IsBackground = true;
			t.Start();
			return ((IPEndPoint)m_listener.LocalEndpoint).Port;
		}

		private void AcceptLoop()
		{
			while (true)
			{
				TcpClient client = m_listener.AcceptTcpClient();
				Session session = new Session(client, m_user, m_password, m_database);
				Thread t = new Thread(session.Run);
				t.IsBackground = true;
				t.Start();
			}
		}

		// TbAgent [-port N] [-user NAME] [-password TEXT] [-db FILE|:memory:]
		public static void Main(string[] args)
		{
			int port = 23457;
			string user = "system", password = "manager", database = "tbagent.db";
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "-port": port = Int32.Parse(args[i + 1]); break;
					case "-user": user = args[i + 1]; break;
					case "-password": password = args[i + 1]; break;
					case "-db": database = args[i + 1]; break;
					default: Console.Error.WriteLine("Unknown option " + args[i]); return;
				}
			}
			port = new Agent(user, password, database).Start(port);
			Console.WriteLine("TbAgent listening on 127.0.0.1:{0}, database {1}", port, database);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
