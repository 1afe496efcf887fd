/*
 * Converts supported values to a compact text form and back. Each value is written as a type
 * prefix, a '-', and a body that usually ends in ';', and a null is written as a lone '!'.
 * Prefixes come from a fixed table of primitive and common struct types. byte[] is written as
 * Base64, object[] as a list of fully prefixed items, and other one-dimensional arrays as "arr,"
 * plus the element prefix. Encoding and decoding recurse through paired methods that share two
 * lazily filled type caches; for example Serialize(5) gives "i-5;" and "ab" gives "S-2=ab;".
 */
using System;
using System.Data.SqlTypes;
using System.Collections;
using System.Text;


namespace ZalroRio
{
	// 支持把一个对象化为字符串,以和将此字符串恢复为原始对象
	// 包括: 支持的对象也支持Array类型,也可以使基元类型组成的array
	public class ChatSerialize
	{
		// 是否支持对此类型进行序列化(静态)
		public static bool SupportType(Type type)
		{
			if(type==null)
				throw new ArgumentNullException("type");
			// Array types are accepted only when they are one-dimensional and their element type
			// is supported, so int[][] passes but int[,] does not.
			return getExprPrefix(type)!=null;
		}
		
		const char ct_null='!'; // null value
		const char ct_sep1='='; // separate character between sub-tokens in expression
		const char ct_sep2='-'; // separate character between prefix and value tokens in expression
		const char ct_sep3=','; // separate character between every item of array


		const char ct_tend=';'; // token's end
		
		static ChatSerialize()
		{
			_TypeToPrefix=new Hashtable();
			_TypeToPrefix.Add(typeof(Guid),"GUID");

			_TypeToPrefix.Add(typeof(byte),"B");
			_TypeToPrefix.Add(typeof(sbyte),"I1");
			_TypeToPrefix.Add(typeof(char),"c");
			_TypeToPrefix.Add(typeof(string),"S");
			_TypeToPrefix.Add(typeof(short),"I2");
			_TypeToPrefix.Add(typeof(int),"i");
			_TypeToPrefix.Add(typeof(long),"l");
			_TypeToPrefix.Add(typeof(float),"f");
			_TypeToPrefix.Add(typeof(double),"d");
			_TypeToPrefix.Add(typeof(ushort),"U2");
			_TypeToPrefix.Add(typeof(uint),"U4");
			_TypeToPrefix.Add(typeof(ulong),"U8");
			_TypeToPrefix.Add(typeof(decimal),"m");
			_TypeToPrefix.Add(typeof(bool),"b");
			_TypeToPrefix.Add(typeof(DateTime),"dt");
			_TypeToPrefix.Add(typeof(TimeSpan),"ts");

			// 两个表中内容对称
			_PrefixToType=new Hashtable();
			// Each prefix becomes a key here, so a repeated prefix in the table above would throw
			// during type initialization.
			foreach(DictionaryEntry D in _TypeToPrefix)
				_PrefixToType.Add(D.Value,D.Key);
			_TypeToExp=new Hashtable();
			_ExpToType=new Hashtable();
		}
		static Hashtable _TypeToPrefix;
		static Hashtable _PrefixToType;

		static string getPrefixOfType(Type type) // get prefix
		{
			string R=(string)_TypeToPrefix[type];
			if(R!=null)
				return R;
			// Array prefixes nest, so string[][] becomes "arr,arr,S", while byte[] and object[]
			// get their own whole-word prefixes and encodings.
			if(type.IsArray)
			{
				if(type.GetArrayRank()!=1)
					return null; // multi-array not supported
				Type elemtype=type.GetElementType();
				if(elemtype==typeof(byte))
					return "bytes"; // a special Array<byte>
				if(elemtype==typeof(object))
					return "objects"; // a special Array<object>
				string p=getExprPrefix(type.GetElementType());
				if(p==null)
					return null;
				return "arr,"+p;
			}

			return null;
		}
		static Type getTypeFromPrefix(string prefix)
		{
			// The element type is resolved recursively and its full name plus "[]" is looked up,
			// so "arr,i" yields System.Int32[].
			if(prefix.StartsWith("arr,"))
				return Type.GetType(getExprType(prefix.Remove(0,4)).FullName+"[]");
			Type R=(Type)_PrefixToType[prefix];
			if(R!=null)
				return R;
			if(prefix=="bytes")
				return typeof(byte[]);
			if(prefix=="objects")
				return typeof(object[]);
			throw new ArgumentOutOfRangeException("prefix",prefix,"Unknown prefix");
		}



		static string getExprPrefix(Type type) // get expression prefix
		{
			// get cached
			if(type==null)
				throw new ArgumentNullException("type");
			// Results are cached, and DBNull marks a type already found unsupported, so the final
			// 'as string' turns it into null without computing it again.
			object R=_TypeToExp[type];
			if(R==null)
			{
				string p=getPrefixOfType(type);
				lock(_TypeToExp)
				{
					if(p==null)
						R=_TypeToExp[type]=DBNull.Value;
					else
						R=_TypeToExp[type]=p;
				}
			}
			return R as string;
		}
		
		static Type getExprType(string prefix)
		{
			if(prefix==null)
				throw new ArgumentNullException("prefix");
			object _R=_ExpToType[prefix];
			Type R=_R as Type;
			if(_R==null)
			{
				R=getTypeFromPrefix(prefix);
				lock(_ExpToType)
				{
					if(R==null)
						_ExpToType[prefix]=DBNull.Value;
					else
						_ExpToType[prefix]=R;
				}
			}
			return R;
		}

		static Hashtable _TypeToExp; // type->prefix or DBNull.Value
		static Hashtable _ExpToType; // exp prefix->type or DBNull.Value
		
		public static string Serialize(object val)
		{
			if(val==null)
				return null;
			// Resetting before encoding also discards a list left non-empty when an earlier call
			// threw part way through an object[].
			_ObjArrayCircles=null; // clear to prevent out of memory
			StringBuilder SB=new StringBuilder();
			encodeObject(SB,val);
			_ObjArrayCircles=null;
			return SB.ToString();
		}

		public static object Deserialize(string exp)
		{
			if(exp==null)
				return null;
			int p=0;
			return decodeObject(exp,ref p);
		}



		/// <summary>
		/// Holds the object[] instances on the current encoding path, one list per thread, so an
		/// array nested inside itself is caught instead of recursing without end.
		/// </summary>
		[ThreadStatic]
		static ArrayList _ObjArrayCircles;
		static void addObjArrayToCircles(object[] arr)
		{
			// An array already on the path means it contains itself. The same array appearing
			// twice side by side is fine, because each array is removed once its items are
			// written.
			if(_ObjArrayCircles==null)
				_ObjArrayCircles=new ArrayList();
			else if(_ObjArrayCircles.Contains(arr))
				throw new ArgumentException("object[] recycled");
			_ObjArrayCircles.Add(arr);
		}

		//  序列化
		static void encodeObject(StringBuilder sb,object val) // you must set _ObjArrayCircles=null before it's first time called
		{
			if(val==null) // NULL
			{
				sb.Append(ct_null);
				return;
			}

			// Every value reaching here takes its prefix from its runtime type, so an int stored
			// in an object[] is still written as "i-...".
			string pref=getExprPrefix(val.GetType());

			if(pref==null)
				throw new ArgumentException("Unsupport type:"+val.GetType().FullName,"val");

			// prefix式标记
			sb.Append(pref);
			// 按类型直接编码
			sb.Append(ct_sep2);
			encodeByType(sb,val);
		}

		// 按照简单的编码规则生成编码
		static void encodeByType(StringBuilder sb,object val)
		{
			if(val==null)
			{
				sb.Append(ct_null);
				return;
			}

			Type tp=val.GetType();
			string tn=tp.FullName;
			if(tn=="System.Guid"||tn=="System.Byte"||tn=="System.SByte"||tn=="System.Char"
				||tn=="System.Int16"||tn=="System.Int32"||tn=="System.Int64"
				||tn=="System.Single"||tn=="System.UInt16"||tn=="System.UInt32"||tn=="System.UInt64"||tn=="System.Decimal")
			{
				// Float uses the round-trip "R" format so that parsing restores the same value;
				// the other types rely on ToString.
				sb.Append(val is float?((float)val).ToString("R"):val.ToString());
				sb.Append(ct_tend);
				return;
			}
			if(tn=="System.Boolean")
			{
				sb.Append( (((bool)val)==true?"1":"0"));
				sb.Append(ct_tend);
				return;
			}
			if(tn=="System.String")
			{
				string v=(string)val;
				// The length comes before '=' so the decoder takes exactly that many characters,
				// and the text may contain ';', '-' or ',' freely: "a;b" becomes "3=a;b;".
				sb.Append(v.Length.ToString());
				sb.Append(ct_sep1);
				// 不进行可能的URLEncode转换
				sb.Append(v);
				sb.Append(ct_tend);
				return;
			}
			if(tn=="System.Double")
			{
				double v=(double)val;
				if(double.IsNaN(v))
					sb.Append("NaN");
				else if(double.IsNegativeInfinity(v))
					sb.Append("NI");
				else if(double.IsPositiveInfinity(v))
					sb.Append("PI");
				else
					sb.Append(v.ToString("R")); // 不进行可能的URLEncode转换
				sb.Append(ct_tend);
				return;
			}
			if(tn=="System.TimeSpan")
			{
				sb.Append(((TimeSpan)val).Ticks.ToString());
				sb.Append(ct_tend);
				return;
			}
			if(tn=="System.DateTime")
			{			
				DateTime D=(DateTime)val;
				string v=D.Ticks.ToString();
				// A tick count ending in seven zeros, which is a whole second, drops those zeros
				// and adds 'S': 12340000000 becomes "1234S". Only the tick count is written.
				if(!v.EndsWith("0000000"))
					sb.Append(v);
				else
				// 当日期时间比较特殊的时候用S后缀来表明数据
				{
					sb.Append(v.Substring(0,v.Length-7));
					sb.Append("S");
				}
				sb.Append(ct_tend);
				return;
			}
			if(val is byte[])
			{
				sb.Append(Convert.ToBase64String((byte[])val));
				sb.Append(ct_tend);
				return;
			}
			if(val is Array)
			{
				Array x=(Array)val;
				if(x.Rank!=1)
					throw new Exception("arr.Rank != 1");
				if(tp.GetElementType()==typeof(object)) // ObjVec用自己的编码
				{
					// object[] items are fully prefixed and separated by ',' with no closing ';',
					// so {1,null} becomes "objects-2=i-1;,!".
					sb.Append(x.Length.ToString());
					sb.Append(ct_sep1);
					object[] v=(object[])x;
					addObjArrayToCircles(v);
					for(int i=0;i<v.Length;i++)
					{
						if(i!=0)
							sb.Append(ct_sep3);
						encodeObject(sb,v[i]);
					}
					_ObjArrayCircles.Remove(v);
				}
				else
				{
					// Other arrays write bare item bodies after the count, because the element
					// prefix is already in the array prefix: int[]{1,2} becomes "arr,i-2=1;,2;".
					sb.Append(x.Length.ToString()); // 用简单attr编码的时候，item们单行列出才清楚（以,分隔）
					sb.Append(ct_sep1);
					for(int i=0;i<x.Length;i++)
					{
						if(i!=0)
							sb.Append(ct_sep3);
						encodeByType(sb,x.GetValue(i));
					}
				}
				return;
			}
			throw new Exception("Unsupport type:"+tp.FullName);
		}

		
		/// <summary>
		/// Reads from pos and leaves pos just past the value. The prefix is everything up to the
		/// next '-'.
		/// </summary>
		static object decodeObject(string exp,ref int pos)
		{
			// 当读到【prefix式标记】的时候直接分流
			if(exp[pos]==ct_null)
			{
				pos++;
				return null;
			}
			int p1=exp.IndexOf(ct_sep2,pos);
			string prefix=exp.Substring(pos,p1-pos);
			pos=p1+1;
			// 按照简单的编码规则解码表达式
			return decodeByPrefix(prefix,exp,ref pos);
		}

		static string subToken(string exp,ref int pos) // subToken,中间格式的标记,一个标记以;分隔.无须关心最后的<END>标记. 配合decodeByPrefix()中用于处理prefix过程
		{
			int posE=exp.IndexOf(ct_tend,pos);
			string substr;
			if(posE==pos)
				substr="";
			else
				substr=exp.Substring(pos,posE-pos);
			pos=posE+1;
			return substr;
		}

		static object decodeByPrefix(string prefix,string exp,ref int pos)
		{
			// Prefixes are sorted by length first. A one- or two-character prefix that matches
			// nothing here falls through to the later checks and finally to the exception.
			if(prefix.Length==1)
			{
				if(prefix=="B")
					return     Byte.Parse(subToken(exp,ref pos));
				if(prefix=="i")
					return    Int32.Parse(subToken(exp,ref pos));
				if(prefix=="l")
					return    Int64.Parse(subToken(exp,ref pos));
				if(prefix=="f")
					return    Single.Parse(subToken(exp,ref pos));
				if(prefix=="m")
					return  Decimal.Parse(subToken(exp,ref pos));
				if(prefix=="c")
				{
					// A char body is always one character plus ';', so it is read directly, and
					// the character may itself be ';', '-' or '!'.
					pos+=2;
					return exp[pos-2];
				}
				// string处理
				if(prefix=="S")
				{
					if(exp[pos]==ct_null)
					{
						pos++;
						return null;
					}
					int p=exp.IndexOf(ct_sep1,pos);
					int len=Int32.Parse(exp.Substring(pos,p-pos));
					pos=p+1;
					string s=exp.Substring(pos,len);
					pos+=len+1;
					return s;
				}
				if(prefix=="b")
				{
					pos+=2; // 1 byte char+1 ';'
					return exp[pos-2]=='1';
				}
				if(prefix=="d")
				{
					// 双精度浮点数所有的数字全编排在一个token中.所以使用subToken
					return decDouble(subToken(exp,ref pos));
				}
			}
			if(prefix.Length==2)
			{
				if(prefix=="I1")
					return     SByte.Parse(subToken(exp,ref pos));
				if(prefix=="I2")
					return     Int16.Parse(subToken(exp,ref pos));
				if(prefix=="U2")
					return     UInt16.Parse(subToken(exp,ref pos));
				if(prefix=="U4")
					return     UInt32.Parse(subToken(exp,ref pos));
				if(prefix=="U8")
					return    UInt64.Parse(subToken(exp,ref pos));
				if(prefix=="ts")
					return new TimeSpan(Int64.Parse(subToken(exp,ref pos)));
				if(prefix=="dt")
					return decDT(subToken(exp,ref pos)); 
			}
			// The Guid constructor parses the default ToString form that the encoder writes.
			if(prefix=="GUID")
				return new Guid(subToken(exp,ref pos));
			if(prefix=="bytes")
				return Convert.FromBase64String(subToken(exp,ref pos));

			// Array处理
			if(prefix=="objects")
				return decObjArray(exp,ref pos);
			if(prefix.StartsWith("arr,"))
				return decInterArray(prefix.Remove(0,4),exp,ref pos);

			throw new ArgumentException("Unknown Expression Prefix",prefix);
		}


		// -NaN
		// -PositiveInfinity
		// -NegativeInfinity
		// -value.ToString()
		static object decDouble(string exp)
		{
			if(exp=="NaN")
				return Double.NaN;
			if(exp=="NI")
				return Double.NegativeInfinity;
			if(exp=="PI")
				return Double.PositiveInfinity;
			return Double.Parse(exp);
		}

		static object decDT(string exp) // 解码DateTime类型时使用
		{
			string x=exp;
			if(x.EndsWith("S"))
				x=x.Substring(0,x.Length-1)+"0000000";
			return new DateTime(Int64.Parse(x));
		}

		static object decObjArray(string exp, ref int pos) // 由decode调用
		{
			int p1=exp.IndexOf(ct_sep1,pos);
			int len=Int32.Parse(exp.Substring(pos,p1-pos));
			pos=p1+1;
			
			object[] arr=new object[len];
			for(int i=0;i<len;i++)
			{
				// Skips the ',' that the encoder writes before every item except the first.
				if(i!=0)
					pos++;
				arr[i]=decodeObject(exp,ref pos);
			}
			return arr;
		}

		static object decInterArray(string prefix,string exp, ref int pos)
		{
			int p1=exp.IndexOf(ct_sep1,pos);
			int len=Int32.Parse(exp.Substring(pos,p1-pos));
			pos=p1+1;
			// The element type comes from the cached prefix lookup, so "arr,S" creates a string[]
			// of the given length.
			Array R=Array.CreateInstance(getExprType(prefix),len);
			for(int i=0;i<len;i++)
			{
				if(i!=0)
					pos++;
				// Only items of reference-type elements can have been written as '!', so
				// value-type items always go to decodeByPrefix.
				if(exp[pos]==ct_null&&!R.GetType().GetElementType().IsValueType) // null item (a char item may be '!')
					pos++;
				else
					R.SetValue(decodeByPrefix(prefix,exp,ref pos),i);
			}
			return R;
		}

		public ChatSerialize()
		{
		}
	}
}
