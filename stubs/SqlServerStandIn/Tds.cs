// Stand-in for SQL Server, used for local runs and tests: the TDS 7.4 side. Pre-login (no encryption),
// login (any user), SQL batches and RPC sp_executesql; answers with typed result sets, DONE row counts
// and ERROR tokens. The statements themselves run in SQLite (Program.Run).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

class Tds
{
	Stream net;
	int packetSize = 4096;
	BinaryWriter w;
	static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };	// SQL_Latin1_General_CP1_CI_AS

	public static void Serve(TcpClient client)
	{
		using (client)
		{
			Tds t = new Tds();
			t.net = client.GetStream();
			try { t.Loop(); }
			catch (Exception) { }
		}
	}

	void Loop()
	{
		while (true)
		{
			byte type = 0;
			MemoryStream msg = new MemoryStream();
			byte[] head = new byte[8];
			do
			{
				if (!Fill(head)) return;
				type = head[0];
				byte[] body = new byte[(head[2] << 8 | head[3]) - 8];
				if (!Fill(body)) return;
				msg.Write(body, 0, body.Length);
			} while ((head[1] & 1) == 0);
			byte[] m = msg.ToArray();
			w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
			if (type == 0x12) PreLogin();
			else if (type == 0x10) Login(m);
			else if (type == 0x01) Batch(Encoding.Unicode.GetString(m, BitConverter.ToInt32(m, 0), m.Length - BitConverter.ToInt32(m, 0)));
			else if (type == 0x03) Rpc(m);
			else if (type == 0x06) Done(0xFD, 0x20, 0, 0);
			else { Error("The stand-in does not take TDS message type " + type); Done(0xFD, 2, 0, 0); }
			Send(((MemoryStream)w.BaseStream).ToArray());
		}
	}

	bool Fill(byte[] b)
	{
		for (int n = 0, r; n < b.Length; n += r)
			if ((r = net.Read(b, n, b.Length - n)) == 0) return false;
		return true;
	}

	void Send(byte[] data)
	{
		int off = 0, id = 1;
		do
		{
			int len = Math.Min(packetSize - 8, data.Length - off);
			byte[] p = new byte[len + 8];
			p[0] = 4;
			p[1] = (byte)(off + len == data.Length ? 1 : 0);
			p[2] = (byte)((len + 8) >> 8);
			p[3] = (byte)(len + 8);
			p[6] = (byte)id++;
			Array.Copy(data, off, p, 8, len);
			net.Write(p, 0, p.Length);
			off += len;
		} while (off < data.Length);
	}

	void PreLogin()
	{
		// VERSION 11.0, ENCRYPTION NOT_SUP, INSTOPT ok, THREADID empty, MARS off
		w.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
			11, 0, 0, 0, 0, 0, 2, 0, 0 });
	}

	void Login(byte[] m)
	{
		packetSize = Math.Max(512, BitConverter.ToInt32(m, 8));
		// The requested database is reported as current without any check, whereas SQL Server
		// fails a login to a database that doesn't exist.
		int dbOff = BitConverter.ToUInt16(m, 68), dbLen = BitConverter.ToUInt16(m, 70);
		string dbname = dbLen == 0 ? "master" : Encoding.Unicode.GetString(m, dbOff, dbLen * 2);
		Env(1, BVar(dbname), BVar("master"));
		Env(7, Concat(new byte[] { 5 }, Collation), new byte[] { 0 });
		Env(4, BVar(packetSize.ToString()), BVar("4096"));
		Token(0xAD, Concat(new byte[] { 1, 0x74, 0, 0, 4 }, BVar("Microsoft SQL Server"), new byte[] { 11, 0, 0, 0 }));
		Done(0xFD, 0, 0, 0);
	}

	void Batch(string sql)
	{
		Answer(sql, new Dictionary<string, object>(), false);
	}

	void Rpc(byte[] m)
	{
		int p = BitConverter.ToInt32(m, 0);
		int nameLen = BitConverter.ToUInt16(m, p);
		p += 2;
		string proc = "sp_executesql";
		if (nameLen == 0xFFFF) { if (BitConverter.ToUInt16(m, p) != 10) proc = "#" + BitConverter.ToUInt16(m, p); p += 2; }
		else { proc = Encoding.Unicode.GetString(m, p, nameLen * 2); p += nameLen * 2; }
		p += 2;
		List<object> values = new List<object>();
		Dictionary<string, object> prms = new Dictionary<string, object>();
		try
		{
			if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) throw new Exception("The stand-in runs only sp_executesql, not " + proc);
			while (p < m.Length && m[p] != 0x80 && m[p] != 0xFF)
			{
				string name = Encoding.Unicode.GetString(m, p + 1, m[p] * 2);
				p += 1 + m[p] * 2 + 1;
				object v = Value(m, ref p);
				// The statement and the parameter declarations are taken by position, and the
				// declarations are never read. The parameters get their types only from the values
				// sent, whereas SQL Server types them by the declarations.
				if (values.Count < 2) values.Add(v);
				else prms[name] = v;
			}
		}
		catch (Exception e)
		{
			Error(e.Message);
			Done(0xFE, 2, 0, 0);
			return;
		}
		bool ok = Answer((string)values[0], prms, true);
		if (ok) Token(0x79, null, BitConverter.GetBytes(0));
		Done(0xFE, (ushort)(ok ? 0 : 2), 0xE0, 0);
	}

	// Writes each statement's result and DONE; returns false after an error.
	bool Answer(string sql, Dictionary<string, object> prms, bool inProc)
	{
		List<Result> results = new List<Result>();
		string err = Program.Run(sql, prms, results);
		byte done = inProc ? (byte)0xFF : (byte)0xFD;
		for (int i = 0; i < results.Count; i++)
		{
			Result r = results[i];
			if (r.Names != null) Rows(r);
			bool more = inProc || err != null || i < results.Count - 1;
			Done(done, (ushort)((more ? 1 : 0) | (r.Cmd != 0 ? 0x10 : 0)), r.Cmd, r.Count);
		}
		if (err != null)
		{
			Error(err);
			Done(done, (ushort)(inProc ? 3 : 2), 0, 0);
			return false;
		}
		if (results.Count == 0 && !inProc) Done(0xFD, 0, 0, 0);
		return true;
	}

	void Rows(Result r)
	{
		w.Write((byte)0x81);
		w.Write((ushort)r.Names.Length);
		for (int i = 0; i < r.Names.Length; i++)
		{
			// Every column goes out with user type 0 and flags 1 (nullable), whatever nullability
			// the column really has.
			w.Write(0);
			w.Write((ushort)1);
			switch (r.Kinds[i])
			{
				case 'I': w.Write(new byte[] { 0x26, 4 }); break;
				case 'L': w.Write(new byte[] { 0x26, 8 }); break;
				case 'B': w.Write(new byte[] { 0x68, 1 }); break;
				case 'D': w.Write(new byte[] { 0x6F, 8 }); break;
				case 'F': w.Write(new byte[] { 0x6D, 8 }); break;
				case 'X': w.Write(new byte[] { 0xA5, 0xFF, 0xFF }); break;
				default: w.Write(new byte[] { 0xE7, 0xFF, 0xFF }); w.Write(Collation); break;
			}
			w.Write(BVar(r.Names[i]));
		}
		foreach (object[] row in r.Rows)
		{
			w.Write((byte)0xD1);
			for (int i = 0; i < row.Length; i++)
			{
				object v = row[i];
				char k = r.Kinds[i];
				if (k == 'S' || k == 'X')
				{
					byte[] b = v == null ? null : v is byte[] ? (byte[])v : Encoding.Unicode.GetBytes((string)v);
					if (b == null) { w.Write(ulong.MaxValue); continue; }
					w.Write((ulong)b.Length);
					if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
					w.Write(0);
				}
				else if (v == null) w.Write((byte)0);
				else if (k == 'I') { w.Write((byte)4); w.Write((int)v); }
				else if (k == 'L') { w.Write((byte)8); w.Write((long)v); }
				else if (k == 'B') { w.Write((byte)1); w.Write((bool)v); }
				else if (k == 'F') { w.Write((byte)8); w.Write((double)v); }
				else
				{
					TimeSpan t = (DateTime)v - new DateTime(1900, 1, 1);
					w.Write((byte)8);
					w.Write((int)Math.Floor(t.TotalDays));
					w.Write((int)Math.Min(Math.Round((t - TimeSpan.FromDays(Math.Floor(t.TotalDays))).TotalMilliseconds * 0.3), 25919999));
				}
			}
		}
	}

	// One RPC parameter value of the types SqlParameter sends: int, bit, float, datetime, (n)(var)char, (var)binary, (n)text, image, NULLs.
	static object Value(byte[] m, ref int p)
	{
		byte t = m[p++];
		if (t == 0x26 || t == 0x68 || t == 0x6D || t == 0x6F)
		{
			int len = m[p + 1];
			int at = p + 2;
			p += 2 + len;
			if (len == 0) return null;
			if (t == 0x68) return m[at] != 0;
			if (t == 0x6D) return len == 4 ? BitConverter.ToSingle(m, at) : BitConverter.ToDouble(m, at);
			if (t == 0x6F)
				return len == 4 ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(m, at)).AddMinutes(BitConverter.ToUInt16(m, at + 2))
					: new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, at)).AddMilliseconds(Math.Round(BitConverter.ToInt32(m, at + 4) / 0.3));
			return len == 1 ? m[at] : len == 2 ? BitConverter.ToInt16(m, at) : len == 4 ? BitConverter.ToInt32(m, at) : (object)BitConverter.ToInt64(m, at);
		}
		bool text = t == 0xE7 || t == 0xEF || t == 0xA7 || t == 0xAF || t == 0x63 || t == 0x23;
		bool wide = t == 0xE7 || t == 0xEF || t == 0x63;
		byte[] data;
		if (t == 0x63 || t == 0x23 || t == 0x22)
		{
			p += 4 + (text ? 5 : 0);
			int len = BitConverter.ToInt32(m, p);
			p += 4;
			if (len == -1) return null;
			data = new byte[len];
			Array.Copy(m, p, data, 0, len);
			p += len;
		}
		else if (text || t == 0xA5 || t == 0xAD)
		{
			int max = BitConverter.ToUInt16(m, p);
			p += 2 + (text ? 5 : 0);
			if (max == 0xFFFF)
			{
				long total = BitConverter.ToInt64(m, p);
				p += 8;
				if (total == -1) return null;
				MemoryStream ms = new MemoryStream();
				for (int len; (len = BitConverter.ToInt32(m, p)) != 0; p += 4 + len) ms.Write(m, p + 4, len);
				p += 4;
				data = ms.ToArray();
			}
			else
			{
				int len = BitConverter.ToUInt16(m, p);
				p += 2;
				if (len == 0xFFFF) return null;
				data = new byte[len];
				Array.Copy(m, p, data, 0, len);
				p += len;
			}
		}
		else throw new Exception("The stand-in does not take parameters of TDS type 0x" + t.ToString("X2"));
		return !text ? data : wide ? Encoding.Unicode.GetString(data) : (object)Encoding.Latin1.GetString(data);
	}

	void Error(string msg)
	{
		// Every error goes out as number 50000, state 1, severity 16, not the number SQL Server
		// would give for the same failure.
		Token(0xAA, Concat(BitConverter.GetBytes(50000), new byte[] { 1, 16 }, BitConverter.GetBytes((ushort)msg.Length), Encoding.Unicode.GetBytes(msg),
			BVar("SqlServerStandIn"), BVar(""), BitConverter.GetBytes(1)));
	}

	void Done(byte token, ushort status, ushort cmd, long count)
	{
		w.Write(token);
		w.Write(status);
		w.Write(cmd);
		w.Write(count);
	}

	void Env(byte type, byte[] now, byte[] old)
	{
		Token(0xE3, Concat(new byte[] { type }, now, old));
	}

	// A token with a USHORT length before its data (or, with data null, the fixed bytes given).
	void Token(byte token, byte[] data, byte[] fixedData = null)
	{
		w.Write(token);
		if (data != null) { w.Write((ushort)data.Length); w.Write(data); }
		else w.Write(fixedData);
	}

	static byte[] BVar(string s)
	{
		return Concat(new byte[] { (byte)s.Length }, Encoding.Unicode.GetBytes(s));
	}

	static byte[] Concat(params byte[][] parts)
	{
		MemoryStream ms = new MemoryStream();
		foreach (byte[] b in parts) ms.Write(b, 0, b.Length);
		return ms.ToArray();
	}
}
