/*
 * Holds three unrelated helpers. StringTable gives strings 1-based ids in insertion order and
 * looks them up in both directions. ChatNLBServiceHandler passes the first uploaded file of a
 * request carrying a marker header to ClusterSupport and writes back the returned bytes.
 * ChatServerTypeAttribute checks that a method, or its declaring type, is marked with it.
 */
using System;
using System.Web;
using Microsoft.Win32;
using System.Reflection;

namespace ZalroRio
{
    public class StringTable {
        /// <summary>
        /// The n-th string added gets id n. A duplicate throws from Hashtable.Add before the list
        /// changes, which keeps both collections in step.
        /// </summary>
        public int Add(string msg) {
            if (msg == null) {
                throw new ArgumentNullException("msg");
            }
            int n = _array.Count + 1;
            _hashtable.Add(msg, n);
            _array.Add(msg);
            return n;
        }
        public string[] ToArray() {
            return (string[])_array.ToArray(typeof(string));
        }

        public int this[string msg] {
            get {
                object value = _hashtable[msg];
                int i = value == null ? -1 : (int)value;
                // A missing string throws instead of returning -1.
                if (i == -1) {
                    throw new Exception("item not found for '" + msg + "'");
                }
                return i;
            }
        }
        public string this[int id]{
            get {
                // Ids are 1-based, so 0 or any id above the count throws
                // ArgumentOutOfRangeException from the ArrayList.
                return (string)_array[id - 1];
            }
        }
        private System.Collections.ArrayList _array = new System.Collections.ArrayList();
        private System.Collections.Hashtable _hashtable = new System.Collections.Hashtable();
    }

    public class ChatNLBServiceHandler : IHttpHandler {

        #region IHttpHandler Members

        public void ProcessRequest(HttpContext context) {
            // The header must be exactly "1"; any other request gets a plain HTML notice.
            if (context.Request.Headers["ZalroRio.NLB"] != "1") {
                context.Response.ContentType = "text/html";
                context.Response.Write("This file is just for NLB service. do not need browse it directly!");
                return;
            }

            // ClusterSupport is initialized before processing, and Files[0] requires at least one
            // uploaded file in the request.
            ClusterSupport.EnsureInitialized();
            byte[] resBytes = ClusterSupport.ProcessHttpRequest(context.Request.Files[0].InputStream, "http");
            context.Response.AddHeader("Content-Length", resBytes.Length.ToString());
            context.Response.BinaryWrite(resBytes);//response
            context.Response.Flush();
        }
        public bool IsReusable {
            get { return false; }
        }

        #endregion
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class ChatServerTypeAttribute : Attribute {
        /// <summary>
        /// Passes if the method or its declaring type carries the attribute, checking the method
        /// first; the single-argument IsDefined also considers inherited declarations.
        /// </summary>
        public static void ValidateMethod(MethodInfo method) {
            if (method == null) {
                throw new ArgumentNullException("method");
            }
            if (Attribute.IsDefined(method, typeof(ChatServerTypeAttribute))) {
                return;
            }
            if (Attribute.IsDefined(method.DeclaringType, typeof(ChatServerTypeAttribute))) {
                return;
            }
            throw new ArgumentException("Method or class must be declared as [ChatServerTypeAttribute] : " + method.Name);
        }
    }
}
