/*
 * Matches an IPv4 address string against a pattern list and caches each answer. Items are split on
 * '|' or ',' and checked in order. The first item that decides returns true, and false is returned
 * when none decides. A plain item decides when it matches and a '!' item decides when it does not.
 * An item is an exact address, a prefix of one to three parts, '*', or a low-high range whose
 * missing parts are filled with 0 or 255.
 */
using System;
using System.Text;

namespace ZalroRio
{
	// 支持 IPv4 验证
	public class IPChecker
	{
		// 判断一个IPv4地址是否是这个验证字符串的匹配项
		// 验证字符串 iplist 的格式可以由以下规则组成：
		// 以'|'或','分隔的多个表达式,当使用"!"前缀的时候将对该项的匹配进行取反
		// *  匹配任何地址
		// 127.0.0.1  完整地址,必须完全相同
		// 192.168.1.* 或 192.168.1  匹配以此开头的地址
		// 192.168.1.1-192.168.1.11  以"-"分隔两个ip地址,为这两个地址之间的闭区间
		
		// return true if match the expression
		public static bool TestIP(string iplist,string ipaddr)
		{
			// The key joins the address and the whole list, so each distinct pair is computed once
			// and then read back from IPCheckCache.
			string key=ipaddr+":"+iplist;
			using(TimedCache.Iterator iter=new TimedCache.Iterator(IPCheckCache,key))
			{
				if(iter.IsNotSet)
					iter.Value=TestIP_NoCache(iplist,ipaddr,false);
				return (bool)iter.Value;
			}
		}
		static readonly TimedCache IPCheckCache=new TimedCache(TimeSpan.FromMinutes(20),true);

		public static void TestIPList(string iplist)
		{
			TestIP_NoCache(iplist,"0.0.0.0",true);
		}

		static bool TestIP_NoCache(string iplist,string ipaddr,bool testonly)
		{
			if(ipaddr==null)
				throw new ArgumentNullException("ip");
			if(iplist==null)
				throw new ArgumentNullException("iplist");
			if(iplist=="*") // optimize for fastest
				return true;
			if(iplist=="") // optimize for fastest
				return false;

			// preprocess
			StringBuilder SB=new StringBuilder(iplist);
			SB.Replace(" ","").Replace("\r","").Replace("\n","").Replace("\t","");
			iplist=SB.ToString();
			if(iplist.Length==0)
				return false;
			if(iplist=="*")
				return true;

			// check char validity
			foreach(char c in iplist)
				if("*1234567890|,.-!".IndexOf(c)==-1)
					throw new ArgumentException("unexprected char '"+c+"'","iplist");

			string[] list=iplist.Split("|,".ToCharArray());
			long addrval;
			try
			{
				addrval=iptoint(ipaddr);
			}
			catch
			{
				throw new Exception("this IP is not invalid");
			}
			foreach(string exp0 in list)
			{
				string exp=exp0;
				if(exp.Length==0)
					continue;
				bool Not=false;
				if(exp.StartsWith("!"))
				{
					Not=true;
					exp=exp.Remove(0,1);
					if(exp.Length==0)
						throw new ArgumentException("nothing after '!'","iplist");
				}
				if(exp.IndexOf('!')!=-1)
					throw new ArgumentException("invalid usage for '!'","iplist");
				string[] range=exp.Split("-".ToCharArray());
				
				if(range.Length>2)
					throw new ArgumentException("the pattern "+exp+" contains one more '-'","iplist");
				bool ok;
				if(range.Length==1) // single
				{
					string x=range[0];
					if(x=="*") // just optimize for fast if a * is specified
					{
						// The item is skipped in test mode, and also for '!*', which always
						// matches and therefore never decides.
						if(testonly || Not)
							continue;
						return true;
					}
					else
					{
						bool stdform;
						x=standard(x,out stdform);
						if(testonly)
							continue;
						if(stdform)
						{
							ok=x==ipaddr;
						}
						else
						{
							// beginwith x.
							ok=(ipaddr.IndexOf(x+".")==0);
						}
					}
				}
				else // in range useless for testonly
				{
					long v1=iptoint_opt(standard(range[0]),false);
					long v2=iptoint_opt(standard(range[1]),true);
					if(v1>=v2)
						throw new ArgumentException("in pattern "+exp+" the front must less than the after","iplist");
					if(testonly)
						continue;
					
					ok=(v1<=addrval && addrval<=v2);
				}
				if(ok)
				{
					if(!Not)
						return true;
				}
				else
				{
					if(Not)
						return true;
				}
			}
			return false;
		}

		// "n.n.n.n" integer value format for performance concern
		static long iptoint(string ipaddr)
		{
			try
			{
				string[] parts=ipaddr.Split(".".ToCharArray());
				if(parts.Length!=4)
					throw new Exception("ip is not 4 parts : "+ipaddr);
				return (long)IPPartParse(parts[0])*16777216 +(long)IPPartParse(parts[1])*65536 +IPPartParse(parts[2])*256 +IPPartParse(parts[3]);
			}
			catch(Exception E)
			{
				throw new ArgumentException("ip?"+ipaddr,"ipaddr",E);
			}
		}
		// exception free for large amount calling
		static long iptoint_opt(string x,bool max)
		{
			if(x.Length==0) // *.*.*.*-
			{
				if(max)
					return 4294967296L;
				else
					return 0;
			}
			string[] parts=x.Split(".".ToCharArray());
			long r=(long)IPPartParse(parts[0])*16777216;
			if(parts.Length>1)
				r+=(long)IPPartParse(parts[1])*65536;
			else if(max)
				r+=255*256*256;
			if(parts.Length>2)
				r+=IPPartParse(parts[2])*256;
			else if(max)
				r+=255*256;
			if(parts.Length>3)
			{
				r+=IPPartParse(parts[3]);
			}
			else if(max)
				r+=255;
			return r;
		}

		// can only contain A-9 . * or null,other char value result degrade
		static string standard(string exp)
		{
			bool stdform;
			return standard(exp,out stdform);
		}
		static string standard(string exp,out bool stdform)
		{
			string[] n4=exp.Split(".".ToCharArray());
			if(n4.Length>4)
				throw new ArgumentException("to many '.'");
			
				// A trailing '.' is cut and then a trailing '.*', so "192.168.1.*" and
				// "192.168.1." both become "192.168.1". Any '*' that is still left throws.
				if(exp.EndsWith("."))
					exp=exp.Substring(0,exp.Length-1);
				if(exp.EndsWith(".*"))
					exp=exp.Substring(0,exp.Length-2);
			if(exp.IndexOf('*')!=-1)
				throw new ArgumentException("invalid usage for '*'");
			n4=exp.Split(".".ToCharArray());
			stdform=n4.Length==4;

			foreach(string s in n4)
				IPPartParse(s);
			return exp;
		}

		// throw a exception when the pattern e!\[0,255\]
		static int IPPartParse(string x)
		{
			// Int32.Parse throws on an empty part such as the one in "1..2", so such a pattern is
			// rejected.
			int n=Int32.Parse(x);
			if(n<0)
				throw new Exception("v<0? ="+n.ToString());
			if(n>255)
				throw new ArgumentException("value of IP part is too large:"+n.ToString());
			return n;
		}

	}
	
}
