/*
 * Captures everything a page renders through an HtmlTextWriter, and everything written through the
 * response filter, into one shared buffer. It then rewrites each [[key]] marker with a localized
 * string before passing the text on. The constructor swaps in a capturing writer and a capturing
 * filter stream, keeping the originals. Flush calls from either path run the buffer through the
 * resource replacement and write the result to the saved writer. Dispose must be called, typically
 * by a using block, so the buffer is flushed a last time and the original writer and filter are
 * put back.
 */
using System;
using System.IO;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalroRio
{
    //==================================================
    // 用来在ZalroRio的输出过程中截获其html输出，
    // 得到输出的整体内容以便进行资源字符串替换。
    //==================================================
    public class ResourceContext : IDisposable
    {
        private HttpContext context;
        private Strings strings;
        private HttpResponse resp;
        private HtmlTextWriter htw;
        /// <summary>
        /// The writer htw used before construction; every Flush writes the replaced text here, and
        /// Release puts it back on htw.
        /// </summary>
        private TextWriter old_writer;
        private TextWriter new_writer;
        /// <summary>
        /// The response filter in place before construction, restored by Release.
        /// </summary>
        private Stream old_stream;
        private FilterStream new_stream;

        //==================================================
        // 加载默认的资源
        //==================================================
        public static Strings LoadResources(CultureInfo ci)
        {
            // A null culture falls back to the ChatApi.Strings set; otherwise the culture's name,
            // such as "zh-CN", selects the string set.
            if (ci == null) return ChatApi.Strings;
            string culture = ci.ToString();
            return ChatApi.GetStrings(culture);
        }

        //==================================================
        // 构造函数
        //==================================================
        public ResourceContext(HtmlTextWriter htmlwriter)
            : this(htmlwriter, LoadResources(null))
        {

        }

        public ResourceContext(HtmlTextWriter htmlwriter, CultureInfo ci)
            : this(htmlwriter, LoadResources(ci))
        {

        }

        /// <summary>
        /// The buffer shared by both capture paths: MyStringWriter writes into it directly and
        /// FilterStream appends decoded bytes, so text from either path lands here in arrival
        /// order.
        /// </summary>
        StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Set once by Release so that Dispose can be called more than once.
        /// </summary>
        bool isrelease = false;

        //==================================================
        // 构造函数
        //==================================================
        public ResourceContext(HtmlTextWriter htmlwriter, Strings strs)
        {
            this.strings = strs;
            // Needs a current HTTP request; with no HttpContext.Current, the next line throws a
            // NullReferenceException.
            this.context = HttpContext.Current;
            this.resp = context.Response;
            this.htw = htmlwriter;
            // The old writer is saved before the swap so that Release can restore it and Flush has
            // a target.
            this.old_writer = htmlwriter.InnerWriter;
            this.new_writer = new MyStringWriter(this);
            htmlwriter.InnerWriter = new_writer;

            // The response filter is replaced the same way, so bytes written to the response
            // stream also go into sb instead of straight out.
            old_stream = resp.Filter;
            new_stream = new FilterStream(this);
            resp.Filter = new_stream;
        }

        //==================================================
        // 释放资源。
        //==================================================
        public void Dispose()
        {
            // A repeated Dispose returns quietly here, so Release runs at most once.
            if (isrelease) return;
            Release();
        }

        //==================================================
        // 释放资源。
        //==================================================
        private void Release()
        {
            if (isrelease) throw new Exception("Release should not be called twice");
            isrelease = true;
            // Flushing comes before the restore, so text still in sb goes out through old_writer
            // while the captured state is intact.
            Flush();
            resp.Filter = old_stream;
            htw.InnerWriter = old_writer;
        }

        //==================================================
        // 替换资源后输出缓冲内容，并清空缓冲。
        //==================================================
        private void Flush()
        {
            // The whole buffer is replaced at once, so a marker written in pieces, such as "[[Ti"
            // then "tle]]", still matches if both pieces arrive before the same flush.
            old_writer.Write(ReplaseWithResource(sb.ToString()));
            // Clearing the buffer keeps the next flush from writing the same text twice.
            sb.Length = 0;
        }

        //==================================================
        // 把文本中的系统资源项进行统一替换。
        //==================================================
        public string ReplaseWithResource(string text)
        {
            // Matches a key inside double square brackets; group 1 holds the key, so "[[Title]]"
            // gives "Title".
            Regex reg = new Regex(@"\[\[([\w-_ ]+)\]\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            return reg.Replace(text, new MatchEvaluator(ReplaceItem));
        }

        //==================================================
        // 处理一个资源项目。
        //==================================================
        private string ReplaceItem(Match m)
        {
            string key = m.Groups[1].Value;
            string value = strings.GetString(key);
            // An unknown key is left visible as braces: "[[Title]]" with no string found becomes
            // "{Title}".
            if (value == null) return "{" + key + "}";
            return (value);
        }

        //==================================================
        // 截获HtmlTextWriter输出的StringWriter
        //==================================================
        private class MyStringWriter : StringWriter
        {
            ResourceContext c;

            /// <summary>
            /// The base StringWriter writes straight into the owner's sb, so no copy is needed when
            /// flushing.
            /// </summary>
            public MyStringWriter(ResourceContext context)
                : base(context.sb)
            {
                this.c = context;
            }

            /// <summary>
            /// Overriding Flush turns any flush of the HtmlTextWriter into a replace-and-emit of
            /// the shared buffer.
            /// </summary>
            public override void Flush()
            {
                c.Flush();
            }
        }

        //==================================================
        // 截获Response另一路输出的Stream
        //==================================================
        private class FilterStream : Stream
        {
            ResourceContext c;

            public FilterStream(ResourceContext context)
            {
                this.c = context;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                // Bytes are decoded with the response's ContentEncoding, so filtered output and
                // writer output join sb as the same kind of text.
                c.sb.Append(c.resp.ContentEncoding.GetString(buffer, offset, count));
            }

            //==================================================
            // Flush
            //==================================================
            public override void Flush()
            {
                c.Flush();
            }

            //==================================================
            // 下面是相应接口的简单实现。
            //==================================================
            public override bool CanRead { get { return false; } }
            /// <summary>
            /// The stream is write-only; Length, Position, Read, Seek and SetLength all throw
            /// NotSupportedException.
            /// </summary>
            public override bool CanWrite { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }
            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }
            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }
            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }
        }
    }
}
