using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using ZalroRio;
namespace ZalroRio
{
	[ChatServerType]
	public class DialogSendFile : ChatPageBase
	{
		protected Button btnUpload;
		protected Label result;
		protected System.Web.UI.HtmlControls.HtmlInputFile input_file;
		protected string contactid;
		protected string placename;
		protected string myguid;
		protected ChatIdentity identity;

		protected bool setting_allowsendfile = false;
		protected long setting_maxfilesize = 1024000;
		protected string setting_filetype = "";

		protected bool isMessenger = false;
		protected bool filesendok = false;

		protected override void OnInit(EventArgs e)
		{
			base.OnInit (e);
			this.btnUpload.Click += new EventHandler(btnUpload_Click);

			try
			{
				this.contactid = Request.QueryString["ContactId"];
				if( this.contactid != null && this.contactid != "" )
				{
					this.isMessenger = true;
				}
			}
			catch
			{
			}

			this.identity = ChatWebUtility.GetLogonIdentity();

			if(this.isMessenger)
			{
				if(this.identity == null)
				{
					Response.Redirect( ChatWebUtility.ResolveResource(Context, ChatWebUtility.LoginUrl) );
				}
			}
			else
			{
				this.placename = Request.QueryString["PlaceName"];
				this.myguid = Request.QueryString["MyGuid"];
			}


			if( isMessenger)
			{
				setting_allowsendfile = ChatWebUtility.MessengerAllowSendFile;
				setting_maxfilesize = ChatWebUtility.MessengerSendFileSize;
				setting_filetype = ChatWebUtility.MessengerSendFileType;
			}
			else if( placename.StartsWith("SupportSession:") )
			{
				setting_allowsendfile = ChatWebUtility.SupportAllowSendFile;
				setting_maxfilesize = ChatWebUtility.SupportSendFileSize;
				setting_filetype = ChatWebUtility.SupportSendFileType;
			}
			else
			{
				setting_allowsendfile = ChatWebUtility.GlobalAllowSendFile;
				setting_maxfilesize = ChatWebUtility.GlobalSendFileSize;
				setting_filetype = ChatWebUtility.GlobalSendFileType;
			}


			result.Text = "[[UI_AllowedFiles]]" + setting_filetype;

			btnUpload.Attributes["onclick"] = "var b=this;setTimeout(function(){b.disabled=true},100);";
		}

		private bool CheckExt(string ext)
		{
			string[] arr = this.setting_filetype.Split( (",|").ToCharArray() );
			foreach(string a in arr)
			{
				if( string.Compare(ext, a.Trim(new char[]{'.'}), true) == 0 )
				{
					return true;
				}
			}
			return false;
		}

		private void btnUpload_Click(object sender, EventArgs e)
		{
			if(!this.setting_allowsendfile )
			{
				if( !ChatWebUtility.CurrentIdentityIsAdministrator )
				{
					result.Text = "[[UI_FeatureDisabled]]";
					return;
				}
			}

			HttpPostedFile file = input_file.PostedFile;
			if( file == null )
			{
				result.Text = "[[UI_Send_NoFile]]";
				return;
			}

			if( file.FileName == "" || file.FileName == null || file.InputStream.Length == 0 )
			{
				result.Text = "[[UI_Send_NoFile]]";
				return;
			}

			string ext = Path.GetExtension( file.FileName ).Trim(new char[]{'.'});
			if( !CheckExt(ext) )
			{
				result.Text = "[[FileformatNotsupported]]: " + ext;
				return;
			}

			long len = file.InputStream.Length;
			if( len > this.setting_maxfilesize )
			{
				result.Text = "[[MaxFileSizeMustBeLessThan]] "+ChatWebUtility.FormatSize(this.setting_maxfilesize) + ".";
				return;

			}
			string filename = Path.GetFileName( file.FileName );
			string filemime = file.ContentType;

			string date = DateTime.Now.ToString("yyyy-MM-dd");
			string guid  =  Guid.NewGuid().ToString();

			string filelink = this.ResolveUrl( "DownloadFile.ashx?date="+date+"&guid="+guid+"&filename="+HttpUtility.UrlEncode(filename) + "&mime="+HttpUtility.UrlEncode(filemime));

			try
			{
				string save_physical;

				string save_folder = System.Configuration.ConfigurationSettings.AppSettings["ZalroRio.SendFile.Directory"];
				if( save_folder == null || save_folder.Length == 0)
					save_folder = "~/ZalroRioSendFiles";

				string save_path = save_folder + "/" + date +"/" + guid + ".licx";
				if( save_path.StartsWith("~/") || save_path.StartsWith("/") )
				{
					save_path = ChatWebUtility.ProcessWebPath(Context, null, save_path);
					save_physical = Server.MapPath( save_path );
				}
				else
				{
					save_physical =save_path.Replace('/','\\');
				}

				string save_physical_folder = Path.GetDirectoryName( save_physical );
				if( !Directory.Exists( save_physical_folder ) ) Directory.CreateDirectory( save_physical_folder );

				file.SaveAs( save_physical );

				SendFileImpl( ChatWebUtility.GetLogonIdentity(), this.isMessenger, this.placename,  this.myguid, this.contactid, filename, filelink, filemime,len);

			}
			catch(Exception ex)
			{
				this.result.Text =  "Failed ! " + HttpUtility.HtmlEncode(ex.Message);
				ChatSystem.Instance.LogException(ex);
				return;
			}

			result.Text = "[[UI_Send_UploadSuccessfully]]";
			this.filesendok = true;
		}



		[ChatServerType]
		public static void SendFileImpl(
			ChatIdentity identity,
#if ZALRORIO_NET20
			System.Boolean isMessenger , System.String placename, System.String myguid , System.String contactid , System.String filename , System.String filelink , System.String filemime, System.Int64 len)
#else
			bool isMessenger , string placename, string myguid , string contactid , string filename , string filelink , string filemime, long len)
#endif
		{
			// Cluster Support
			if( ClusterSupport.IsClusterClient )
			{
				// convert
				if( identity != null )
					identity = new ZalroRio.DialogSendFile.TempIdentity(
						identity.DisplayName,
						identity.IsAnonymous,
						identity.UniqueId,
						identity.IPAddress);

				ClusterSupport.ExecuteCurrentMethod(
					identity,
					isMessenger ,
					placename,
					myguid ,
					contactid ,
					filename ,
					filelink ,
					filemime,
					len);
				return;
			}


			ChatPortal portal = ChatSystem.Instance.GetCurrentPortal();
			lock(portal)
			{
				lock(portal)
				{
					ChatPlace place = null;
					ChatPlaceUser me = null;
					ChatPlaceUser contact = null;

					if( isMessenger )
					{
						place = portal.Messenger;
						me = place.FindUser( identity.UniqueId );
						contact = place.FindUser( contactid );
						if( contact == null )
							throw new Exception( "Invalid User" );
					}
					else
					{
						if( !portal.IsPlaceStarted( placename ) )
							throw new Exception( "Invalid Place:" + placename );
						place = portal.GetPlace( placename );
						me = place.FindItem(new ChatGuid(myguid)) as ChatPlaceUser;
						if( me == null )
							throw new Exception( "Invalid User" );

						if( identity == null )
						{
							if( !me.Identity.IsAnonymous )
								throw new Exception( "Invalid User" );
						}
						else
						{
							if( identity != me.Identity )
								throw new Exception( "Invalid User" );
						}
					}

					place.SendFileMessage(me.Connection, contact, filename , len , filelink , filemime );
				}
			}
		}


		[Serializable]
		public class TempIdentity : GeneralChatIdentity
		{
			public TempIdentity( string name , bool isanonymous , string uniqueid, string ipaddress ) : base( name , isanonymous , uniqueid , ipaddress )
			{
			}
		}
	}
}
