/*
 * Runs the support-agent room of a chat portal and tracks each customer as a SupportCustomerItem,
 * held in a case-insensitive table keyed by the customer's unique id. Portal-side calls (visit,
 * wait, accept or reject invite) and agent commands routed through PreProcessCTSMessage move a
 * customer through the status strings VISIT, INVITE, NOASK, WAIT, GOSERVICE and SERVICE. When
 * service starts, a SupportSessionChannel named "SupportSession:" plus the customer id is opened
 * once per customer. Departments, feedback, settings and stored data are read and written through
 * Portal.DataManager, and most changes are then pushed to every connection in this channel so all
 * agent consoles stay in step.
 */
using System;
using System.Data;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration;
using System.Web.Configuration;
using System.Text;
namespace ZalroRio {
   /// <summary>
   /// Agent-side support room; entry needs agent rights, and customers appear here as place items
   /// rather than as connected users.
   /// </summary>
   public class SupportAgentChannel : ChatChannel
   {

      /// <summary>
      /// Customer items by unique id; the case-insensitive hash provider and comparer make "Abc"
      /// and "ABC" the same key, and a missing key reads back as null rather than throwing.
      /// </summary>
      private Hashtable customerhash = new Hashtable(new CaseInsensitiveHashCodeProvider(),new CaseInsensitiveComparer());


      public SupportAgentChannel(ChatPortal portal,string name) : base(portal,name)
      {
      }

      public override string Location {
         get{ return "Support"; }
      }

      protected override ChatManager CreateManagerInstance() {
         return new SupportChannelManager(this);
      }

      /// <summary>
      /// Anonymous entry is always refused here; the setter ignores any assigned value so
      /// configuration cannot turn it on.
      /// </summary>
      public override bool AllowAnonymous {
         get { return false; }
         set {}
      }

      /// check if the conn have the permission to enter the place
      protected internal override void ValidateIdentity(ChatIdentity identity)
      {
         // The base checks run first, so any rejection they raise happens before the agent test.
         base.ValidateIdentity(identity);

         // A user who is already present in the room is let through again without the agent
         // lookup, for example on a reconnect.
         ChatPlaceUser user = FindUser(identity.UniqueId);
         if (user != null)
            return;
         if (Portal.DataManager.IsAgent(identity.UniqueId)) {
            return;
         }
         // Anyone who is neither present nor an agent is refused with a plain Exception, which
         // stops the join.
         throw new Exception("Require Agent");
      }

      protected internal override void AddItem(ChatPlaceItem item)
      {
         // Only customer items are indexed; other items such as go-session requests just go to the
         // base list.
         SupportCustomerItem customeritem = item as SupportCustomerItem;
         if (customeritem != null)
            customerhash.Add(customeritem.Identity.UniqueId,customeritem);
         base.AddItem(item);
      }

      protected internal override void RemoveItem(ChatPlaceItem item)
      {
         SupportCustomerItem customeritem = item as SupportCustomerItem;
         // The index entry is dropped before the base removal, so lookups by id stop finding the
         // customer first.
         if (customeritem != null)
            customerhash.Remove(customeritem.Identity.UniqueId);
         base.RemoveItem(item);
      }

      protected internal override void Maintain()
      {
         base.Maintain();
      }

      protected internal override void SendInitializeMessages(ChatConnection conn)
      {
         // Order matters for the client: base setup messages, then the LS_ properties, then the
         // department tree, then the current feedback list.
         base.SendInitializeMessages(conn);

         Hashtable htable = Portal.Info.LoadProperties();
         foreach (string key in htable.Keys) {
            // Only portal properties whose key starts with "LS_" are sent, and only when the value
            // is a string; each goes out as its own LS_PROPERTY message.
            if (key.StartsWith("LS_")) {
               string val = htable[key] as string;
               if (val != null) {
                  Manager.PushSTCMessage(conn,"LS_PROPERTY",null,key,val);
               }
            }
         }
         this.SendDepartmentTree(conn);
         // false selects the current feedback list, sent as plain FEEDBACK messages with no start
         // or end markers.
         this.SendFeedbacks(conn,false); //feedback
      }

      /// <summary>
      /// Builds &lt;departments&gt;&lt;department departmentid name&gt;&lt;agent userid
      /// name/&gt;…&lt;/department&gt;&lt;/departments&gt; from the stored departments, with one
      /// agent element per department member.
      /// </summary>
      private string CreateDepartmentTreeXML() {
         StringWriter sw = new StringWriter();
         XmlWriter xw = new XmlTextWriter(sw);
         {
            xw.WriteStartElement("departments");

            foreach (SupportDepartment dept in Portal.DataManager.GetDepartments()) {
               xw.WriteStartElement("department");
               xw.WriteAttributeString("departmentid",dept.DepartmentId.ToString());
               xw.WriteAttributeString("name",dept.Name);

               foreach (SupportAgent sa in dept.Agents) {
                  // The agent's display name comes from user info rather than from the department
                  // record.
                  IChatUserInfo agentUserinfo = Portal.DataManager.GetUserInfo(sa.UserId);
                  xw.WriteStartElement("agent");
                  xw.WriteAttributeString("userid",sa.UserId);
                  // The name attribute is left out when the user has no display name, so clients
                  // must handle an agent with only a userid.
                  if (agentUserinfo.DisplayName != null)
                     xw.WriteAttributeString("name",agentUserinfo.DisplayName);
                  xw.WriteEndElement();
               }
               xw.WriteEndElement();
            }
            xw.WriteEndElement();
         }
         return sw.ToString();
      }

      /// <summary>
      /// Sends the tree to one connection, used when an agent joins.
      /// </summary>
      public void SendDepartmentTree(ChatConnection conn) {
         string xml = CreateDepartmentTreeXML();
         Manager.PushSTCMessage(conn,"LSDEPARTMENTTREE",null,xml);
      }
      /// <summary>
      /// The XML is built once and the same string goes to every connection; department commands
      /// call this after each change.
      /// </summary>
      public void SendDepartmentTree() {
         string xml = CreateDepartmentTreeXML();
         foreach (ChatConnection oconn in GetAllConnections()) {
            Manager.PushSTCMessage(oconn,"LSDEPARTMENTTREE",null,xml);
         }
      }

      /// <summary>
      /// Marks an agent as appearing offline and pushes the update; an unknown user id does
      /// nothing.
      /// </summary>
      public void ChangeToOffline(string userid) {
         ChatPlaceUser pu = FindUser(userid);
         if (pu != null) {
            pu.OnlineStatus = "APPEAROFFLINE";
            // AppearOffline is what HandleCustomerWait checks, so once every agent here is marked
            // this way new waiting customers get NOASK... in fact NOAGENT.
            pu.AppearOffline = true;
            Manager.UpdatePlaceItem(pu);
         }
      }

      /// feedback methods
      public void SendFeedbacks(SupportFeedback feedback,string msgid) {
         // Message layout: id, null, feedback id, UTC ticks of the time, customer id, name,
         // display name, email, title, content, comment, comment author; the same layout is used
         // by the per-connection overload.
         string msgBody = ChatUtility.JoinToMsg(msgid,null,feedback.FeedbackId.ToString()
            ,feedback.FbTime.ToUniversalTime().Ticks.ToString(),feedback.CustomerId,feedback.Name
            ,feedback.DisplayName,feedback.Email,feedback.Title,feedback.Content,feedback.Comment,feedback.CommentBy);
         // Broadcasts one feedback record to every connection here; the callers use the ids
         // FEEDBACK, FEEDBACKUPDATE and FEEDBACKDELETE.
         ChatConnection[] conns = this.GetAllConnections();
         foreach (ChatConnection conn in conns) {
            Manager.PushSTCMessage(conn,msgBody);
         }
      }
      public void SendFeedbacks(ChatConnection conn,bool history) {
         string msgid = "FEEDBACK";
         // The history listing is framed by FEEDBACKHISTORYSTART and FEEDBACKHISTORYEND so the
         // client knows where the batch ends; the current listing has no frame.
         if (history) {
            msgid = "FEEDBACKHISTORY";
            Manager.PushSTCMessage(conn,"FEEDBACKHISTORYSTART",null);
         }
         // The same flag picks which set DataManager loads, and each record becomes one message to
         // this connection only.
         SupportFeedback[] feedbacks = this.Portal.DataManager.LoadFeedbacks(history);
         foreach (SupportFeedback feedback in feedbacks) {
            string msgBody = ChatUtility.JoinToMsg(msgid,null,feedback.FeedbackId.ToString(),feedback.FbTime.ToUniversalTime().Ticks.ToString()
               ,feedback.CustomerId,feedback.Name,feedback.DisplayName,feedback.Email,feedback.Title,feedback.Content,feedback.Comment,feedback.CommentBy);
            Manager.PushSTCMessage(conn,msgBody);
         }
         if (history) {
            Manager.PushSTCMessage(conn,"FEEDBACKHISTORYEND",null);
         }
      }

      /// <summary>
      /// Returns true when the message was handled here; anything not matched falls through to the
      /// base handler at the end. args[0] is the sub-command, and the trailing comments list the
      /// expected argument order.
      /// </summary>
      public override bool PreProcessCTSMessage(ChatConnection conn, string msgid,string[] args, NameValueCollection nvc) {
         if (msgid == "LSAGENT_COMMAND") {
            string function = args[0];
            if (function == "INVITETOSESSION") { //type,customerid,agentuserid
               this.HandleGoSession(conn,false,args[1],args[2]);
               return true;
            }
            else if (function == "TRANSFERTOSESSION") { //type,customerid,agentuserid
               this.HandleGoSession(conn,true,args[1],args[2]);
               return true;
            }
            else if (function == "ANSWERGOSESSION") { //type,goid,yesno
               // 1,accept
               this.HandleGoSession2(conn,args[1],args[2] == "1");
               return true;
            }
            else if (function == "INVITECUSTOMER") { //type,customerid
               HandleAgentInviteCustomer(conn,args[1]);
               return true;
            }
            else if (function == "ACCEPTCUSTOMER") { //type,customerid
               HandleAgentAcceptCustomerWait(conn,args[1]);
               return true;
            }
            else if (function == "DEPARTMENT_CREATE") { //type,name
               this.Portal.DataManager.AddDepartment(args[1]);
               // Every department change rebroadcasts the whole tree to all connections rather
               // than sending a delta.
               this.SendDepartmentTree();
               return true;
            }
            else if (function == "DEPARTMENT_DELETE") { //type,departmentid
               this.Portal.DataManager.RemoveDepartment(args[1]);
               this.SendDepartmentTree();
               return true;
            }
            else if (function == "DEPARTMENT_RENAME") { //type,departmentid,name
               this.Portal.DataManager.RenameDepartment(args[1],args[2]);
               this.SendDepartmentTree();
               return true;
            }
            else if (function == "DEPARTMENT_ADDAGENT") { //type,departmentid,agentname
               // The agent is given by display name and resolved to a user id; a null result means
               // no such member.
               string userid = this.Portal.DataManager.IsMemberDisplayName(args[2]);
               if (userid != null) {
                  this.Portal.DataManager.AddAgent(args[1],userid);
                  this.SendDepartmentTree();
               }
               else {
                  // Only the requesting connection is told the name was not found, with the
                  // unknown name echoed back.
                  this.Manager.PushSTCMessage(conn,"COMMAND_RETURN",null,"MESSAGE_ADDAGENT_NOUSER", args[2]);
               }
               return true;
            }
            else if (function == "DEPARTMENT_REMOVEAGENT") { //type,departmentid,agentuserid
               this.Portal.DataManager.RemoveAgent(args[1],args[2]);
               this.SendDepartmentTree();
               return true;
            }
            else if (function == "CHANGETOOFFLINE") { //type,agentuserid
               this.ChangeToOffline(args[1]);
               return true;
            }
            else if (function == "FEEDBACK_HISTORY") { //type
               this.SendFeedbacks(conn,true);
               return true;
            }
            else if (function == "FEEDBACK_COMMENT") { //type,id,comment
               // int.Parse throws on a non-numeric id, so a bad id aborts the command with an
               // exception instead of a reply.
               this.SetFeedbackComment(conn,int.Parse(args[1]),args[2]);
               return true;
            }
            else if (function == "FEEDBACK_DELETE") { //type
               this.DeleteFeedback(conn,int.Parse(args[1]));
               return true;
            }
            else if (function == "LOADCUSTOMERSESSIONS") {
               this.LoadCustomerSessions(conn,args[1]);
               return true;
            }
            else if (function == "LOADAGENTSESSIONS") {
               this.LoadAgentSessions(conn,args[1]);
               return true;
            }
            else if (function == "DELETEAGENTSESSIONS") {
               // The full args array is passed on; these handlers read positions 1 to 8
               // themselves.
               this.DeleteAgentSessions(conn,args);
               return true;
            }
            else if (function == "SEARCHAGENTSESSIONS") {
               this.SearchAgentSessions(conn,args);
               return true;
            }
            else if (function == "LOADSESSIONMESSAGES") {
               this.LoadSessionMessages(conn,int.Parse(args[1]));
               return true;
            }
            else if (function == "LOADSETTING") {
               this.LoadSetting(conn,args[1]);
               return true;
            }
            else if (function == "SAVESETTING") {
               this.SaveSetting(conn,args[1],args[2]);
               return true;
            }
            else if (function == "SENDFILE") {
               this.SaveFile(conn,args[1],args[2]);
               return true;
            }
            else if (function == "SENDMAIL") {
               this.SendMail(conn,args[1],args[2],args[3],args[4]);
               return true;
            }
            else if (function == "LOADCUSTOMERDATA") {
               this.LoadCustomerData(conn,args[1]);
               return true;
            }
            else if (function == "LOADSESSIONDATA") {
               this.LoadSessionData(conn,args[1]);
               return true;
            }
            else if (function == "SAVECUSTOMERDATA") {
               this.SaveCustomerData(conn,args[1],args[2]);
               return true;
            }
            else if (function == "SAVESESSIONDATA") {
               this.SaveSessionData(conn,args[1],args[2]);
               return true;
            }
         }
         if (msgid == "LSADMIN_COMMAND") {
            // Admin commands from a non-moderator return false here and never reach the base
            // handler.
            if (conn.PlaceUser.IsModerator == false)
               return false;
            string function = args[0];
            if (function == "SENDANNOUNCEMENT") {
               this.SendAnnouncement(conn,args[1],args[2]);
               return true;
            }
            if (function == "LOADSERVERSTATUS") {
               this.LoadServerStatus(conn);
               return true;
            }            
            if (function == "SETAGENTPUBLICPROPERTY") { //type,userid,key,value
               this.SetAgentPublicProperty(conn,args[1],args[2],args[3]);
               return true;
            }
         }
         return base.PreProcessCTSMessage(conn,msgid, args,nvc);
      }

      /// <summary>
      /// Changes one public property on a user's profile, persists it, and refreshes that user's
      /// place item when the user is in the room; an unknown user id does nothing.
      /// </summary>
      internal void SetAgentPublicProperty(ChatConnection conn, string userid,string key, string val)
      {
         IChatUserInfo userinfo = Portal.DataManager.GetUserInfo(userid);
         if (userinfo == null)
            return;
         userinfo.SetPublicProperty(key,val);
         Portal.DataManager.UpdateUserInfo(userinfo);

         ChatPlaceUser placeitem = this.FindUser(userid);
         if (placeitem != null) {
            // The refresh pushes the new property to clients; a user who is not present is only
            // updated in storage.
            Manager.UpdatePlaceItem(placeitem);
         }
      }

      /// methods invoked by ChatPortal

      internal void ActivateCustomerItem(ChatIdentity identity) {
         // Called when a customer shows activity; customers not in the table are ignored.
         SupportCustomerItem customerItem = (SupportCustomerItem) customerhash[identity.UniqueId];
         if (customerItem == null)
            return;
         if (customerItem.Status == "SERVICE") {
            // A customer already in service only has its activity time refreshed, with no item
            // update broadcast.
            customerItem.SetActive();
         }
         // A VISIT customer is moved straight to SERVICE and the change is pushed; customers in
         // any other status are left alone.
         if (customerItem.Status == "VISIT") {
            customerItem.Status = "SERVICE";
            Manager.UpdatePlaceItem(customerItem);
            return;
         }
      }


      /// <summary>
      /// Puts a customer into the wait queue and returns a status word, with detail carrying extra
      /// data. It returns NOAGENT when no agent appears online, READY when an agent has already
      /// accepted, or WAITING with detail set to the 1-based queue position.
      /// </summary>
      public string HandleCustomerWait(ChatIdentity customerid, string name
         , string ipaddr, string culture, string platform, string browser, string url, string referrer
         , string email, string department, string question, string customdata ,out string detail) {
         detail = null;
         bool agentOnline = false;
         // Any user in this room whose AppearOffline is false counts as an available agent;
         // ChangeToOffline is what clears this.
         foreach (ChatPlaceUser oUser in this.GetAllUsers()) {
            if (oUser.AppearOffline == false) {
               agentOnline = true;
               break;
            }
         }
         if (agentOnline == false) {
            return "NOAGENT";
         }
         SupportCustomerItem item = (SupportCustomerItem)customerhash[customerid.UniqueId];
         bool updateFlag = false;
         // A first-time customer starts waiting now and is added as a new item further down.
         if (item ==null) {
            updateFlag = true;
            item = new SupportCustomerItem(this,customerid);
            item.BeginTime = DateTime.Now;
            item.Status = "WAIT";
         }
         else {
            // GOSERVICE means an agent has accepted this wait. The next poll switches the customer
            // to SERVICE, opens the session channel once, tells agents with
            // ACCEPTCUSTOMER/REDIRECT, and returns READY.
            if (item.Status == "GOSERVICE") {
               item.SetActive();
               item.Status = "SERVICE";
               Manager.UpdatePlaceItem(item);
               string channelname = "SupportSession:" + item.Identity.UniqueId;
               // The started check keeps a repeated poll from creating a second channel under the
               // same name.
               if (this.Portal.IsPlaceStarted(channelname) == false) {
                  SupportSessionChannel channel = new SupportSessionChannel(this.Portal, channelname, item);
                  this.Portal.AddPlace(channel);
               }
               string msg = ChatUtility.JoinToMsg("LSAGENT_COMMAND",null,"ACCEPTCUSTOMER",item.Identity.UniqueId,"REDIRECT");
               ChatConnection[] conns = this.GetAllConnections();
               foreach (ChatConnection conn in conns) {
                  Manager.PushSTCMessage(conn,msg);
               }
               // detail is the channel name and the accepting agent's display name, joined by "&".
               detail = channelname + "&" + item.Agent.DisplayName;
               return "READY";
            }
            item.SetActive();
            // Customers coming from NOASK, VISIT, INVITE or SERVICE restart their wait clock,
            // while one already in WAIT keeps its original BeginTime and so keeps its place in the
            // queue.
            if (item.Status == "NOASK")
               item.BeginTime = DateTime.Now;
            if (item.Status == "VISIT")
               item.BeginTime = DateTime.Now;
            if (item.Status == "INVITE")
               item.BeginTime = DateTime.Now;
            if (item.Status == "SERVICE")
               item.BeginTime = DateTime.Now;
            item.Status = "WAIT";
         }
         // The contact and browser fields are overwritten on every call, so the latest form
         // submission wins.
         item.DisplayName = name;
         item.Culture = culture;
         item.Browser = browser;
         item.Platform = platform;
         item.IPAddress = ipaddr;
         item.Url = url;
         item.Referrer = referrer;
         item.Email = email;
         item.Question = question;
         item.Department = department;
         item.CustomData = customdata;
         if (updateFlag)
            Manager.AddPlaceItem(item);
         else
            Manager.UpdatePlaceItem(item);


         // Queue position is 1 plus the number of WAIT customers who began earlier; for example,
         // three such customers give position 4. The customer's own entry is not counted because
         // its BeginTime is not earlier than itself.
         int queuenumber = 1;
         foreach (SupportCustomerItem oItem in this.customerhash.Values) {
            if (oItem.Status == "WAIT" && oItem.BeginTime < item.BeginTime)
               queuenumber++;
         }
         detail = queuenumber.ToString();
         return "WAITING";
      }

      /// <summary>
      /// Records a browsing visitor and returns READY, INVITE (with detail holding the inviting
      /// agent's display name) or ERROR (with detail "AgentNotOnline").
      /// </summary>
      public string HandleCustomerVisit(ChatIdentity customerid,string name
         ,string ipaddr,string culture,string platform,string browser,string url,string referrer,out string detail) {
         detail = null;
         SupportCustomerItem oItem = (SupportCustomerItem)this.customerhash[customerid.UniqueId];
         bool updateFlag = false;

         if (oItem == null) {
            updateFlag = true;
            oItem = new SupportCustomerItem(this,customerid);
            oItem.Status = "VISIT";
         }
         else {
            // Customers already waiting or in service keep their status, and their visitor details
            // are not updated.
            if (oItem.Status == "WAIT" 
               || oItem.Status == "SERVICE" || oItem.Status == "GOSERVICE") {
               return "READY";
            }
            oItem.SetActive();
            // A pending invite is reported back to the visitor page as long as the inviting agent
            // is still in the room.
            if (oItem.Status == "INVITE") {
               ChatPlaceUser agentpu = FindUser(oItem.Agent.UniqueId);
               if (agentpu == null) {
                  detail = "AgentNotOnline";
                  return "ERROR";
               }
               detail = agentpu.DisplayName;
               return "INVITE";
            }
            // NOASK survives a visit, so a customer who rejected an invite never returns to VISIT.
            // HandleAgentInviteCustomer only accepts VISIT, so that customer cannot be invited
            // again.
            if (oItem.Status != "NOASK") {
               oItem.Status = "VISIT";
            }
         }
         oItem.DisplayName = name;
         oItem.Culture = culture;
         oItem.Browser = browser;
         oItem.Platform = platform;
         oItem.IPAddress = ipaddr;
         oItem.Url = url;
         oItem.Referrer = referrer;
         if (updateFlag)
            Manager.AddPlaceItem(oItem);
         else
            Manager.UpdatePlaceItem(oItem);

         return "READY";
      }

      /// <summary>
      /// Customer accepts an agent's invite: INVITE becomes SERVICE, the session channel is opened
      /// once, and detail returns the channel name. It returns EXPIRED when the customer is unknown
      /// and ERROR when the status is wrong or the agent has left.
      /// </summary>
      public string HandleCustomerAcceptInvite(string customerid
         ,out string detail) {
         detail = null;
         SupportCustomerItem oItem = (SupportCustomerItem)this.customerhash[customerid];
         if (oItem == null) {
            detail = "InvalidState";
            return "EXPIRED";
         }
         if (oItem.Status != "INVITE") {
            detail = "InvalidState";
            return "ERROR";
         }
         ChatPlaceUser agentpu = FindUser(oItem.Agent.UniqueId);
         if (agentpu == null) {
            detail = "AgentOffline";
            return "ERROR";
         }

         oItem.Status = "SERVICE";
         oItem.SetActive();
         Manager.UpdatePlaceItem(oItem);

         detail = "SupportSession:" + oItem.Identity.UniqueId;
         if (this.Portal.IsPlaceStarted(detail) == false) {
            SupportSessionChannel channel = new SupportSessionChannel(this.Portal ,detail,oItem);
            this.Portal.AddPlace(channel);
         }
         // Every agent connection is told, so the other consoles can update their lists.
         string msg = ChatUtility.JoinToMsg("LSCUSTOMER_ACCEPTINVITE" ,null,customerid);
         ChatConnection[] conns = this.GetAllConnections();
         foreach (ChatConnection conn in conns) {
            Manager.PushSTCMessage(conn,msg);
         }
         return "READY";
      }

      /// <summary>
      /// Customer declines an invite; the same checks as for accepting apply, and on success the
      /// customer is set to NOASK.
      /// </summary>
      public string HandleCustomerRejectInvite(string customerid
         ,out string detail) {
         detail = null;
         SupportCustomerItem oItem = (SupportCustomerItem)this.customerhash[customerid];
         if (oItem == null) {
            detail = "InvalidState";
            return "EXPIRED";
         }
         if (oItem.Status != "INVITE") {
            detail = "InvalidState";
            return "ERROR";
         }
         ChatPlaceUser agentpu = FindUser(oItem.Agent.UniqueId);
         if (agentpu == null) {
            detail = "AgentOffline";
            return "ERROR";
         }
         // The broadcast goes out before the status change, so agents hear of the rejection before
         // the item update arrives.
         string msg = ChatUtility.JoinToMsg("LSCUSTOMER_REJECTINVITE" ,null,customerid);
         ChatConnection[] conns = this.GetAllConnections();
         foreach (ChatConnection conn in conns) {
            Manager.PushSTCMessage(conn,msg);
         }
         oItem.Status = "NOASK";
         oItem.SetActive();
         Manager.UpdatePlaceItem(oItem);
         return "READY";
      }


      /// <summary>
      /// An agent takes a waiting customer: WAIT becomes GOSERVICE with this agent recorded. The
      /// customer's next HandleCustomerWait poll completes the move into SERVICE.
      /// </summary>
      public void HandleAgentAcceptCustomerWait(ChatConnection conn,string customerid) {
         SupportCustomerItem item = (SupportCustomerItem)this.customerhash[customerid];
         if (item == null) {
            // Replies go only to the requesting agent: EXPIRED when the customer is gone,
            // INVALIDSTATUS plus the current status when the customer is not waiting, for example
            // when another agent already took them.
            this.Manager.PushSTCMessage(conn,"LSAGENT_COMMAND",null,"ACCEPTCUSTOMER",customerid,"EXPIRED");
            return;
         }
         if (item.Status != "WAIT") {
            this.Manager.PushSTCMessage(conn,"LSAGENT_COMMAND",null,"ACCEPTCUSTOMER",customerid,"INVALIDSTATUS",item.Status);
            return;
         }
         item.Agent = conn.Identity;
         item.Status = "GOSERVICE";
         Manager.UpdatePlaceItem(item);

         // On success all agent connections get ACCEPTCUSTOMER/ACCEPT, so a second agent's accept
         // will then see GOSERVICE and fail.
         string msg = ChatUtility.JoinToMsg("LSAGENT_COMMAND",null ,"ACCEPTCUSTOMER",customerid,"ACCEPT");
         ChatConnection[] conns = this.GetAllConnections();
         foreach (ChatConnection oconn in conns) {
            Manager.PushSTCMessage(oconn,msg);
         }

      }

      /// <summary>
      /// An agent invites a browsing customer; only VISIT customers qualify, and the customer
      /// learns of it on the next HandleCustomerVisit poll.
      /// </summary>
      public void HandleAgentInviteCustomer(ChatConnection conn,string customerid) {
         SupportCustomerItem item = (SupportCustomerItem)this.customerhash[customerid];
         if (item == null) {
            this.Manager.PushSTCMessage(conn,"LSAGENT_COMMAND",null,"INVITECUSTOMER",customerid,"EXPIRED");
            return;
         }
         if (item.Status != "VISIT") {
            this.Manager.PushSTCMessage(conn,"LSAGENT_COMMAND",null,"INVITECUSTOMER",customerid,"INVALIDSTATUS",item.Status);
            return;
         }
         item.Agent = conn.Identity;
         item.Status = "INVITE";
         Manager.UpdatePlaceItem(item);

         string msg = ChatUtility.JoinToMsg("LSAGENT_COMMAND",null ,"INVITECUSTOMER",customerid,"INVITE");
         ChatConnection[] conns = this.GetAllConnections();
         foreach (ChatConnection oconn in conns) {
            Manager.PushSTCMessage(oconn,msg);
         }
      }


      /// <summary>
      /// Asks another agent to join (transfer false) or take over (transfer true) a customer's
      /// session. The request is kept as a SupportGoSessionItem in this room until HandleGoSession2
      /// answers it.
      /// </summary>
      public void HandleGoSession(ChatConnection conn,bool transfer, string customerid,string agentid) {
         SupportCustomerItem item = (SupportCustomerItem)this.customerhash[customerid];
         if (item == null) {
            this.Manager.PushSTCMessage(conn,"LSAGENT_COMMAND",null,"GOSESSION",customerid,"NOCUSTOMER");
            return;
         }
         ChatPlaceUser agentpu = FindUser(agentid);
         // The target agent must be present in this room; otherwise only the requester gets
         // NOAGENT.
         if (agentpu == null) {
            this.Manager.PushSTCMessage(conn,"LSAGENT_COMMAND",null,"GOSESSION",customerid,"NOAGENT");
            return;
         }
         SupportGoSessionItem sitem = new SupportGoSessionItem(this
            , conn.PlaceUser,item.Identity ,agentpu ,transfer);
         Manager.AddPlaceItem(sitem);

         // The broadcast names customer, target agent, TRANSFER or INVITE, and the requesting
         // agent's display name.
         string msg = ChatUtility.JoinToMsg("LSAGENT_COMMAND",null ,"GOSESSION",customerid,agentid,
            (transfer?"TRANSFER":"INVITE"),conn.PlaceUser.DisplayName);
         ChatConnection[] conns = this.GetAllConnections();
         foreach (ChatConnection oconn in conns) {
            Manager.PushSTCMessage(oconn,msg);
         }
      }

      /// <summary>
      /// Answers a go-session request found by its guid. An accepted transfer reassigns the
      /// customer and the session channel's owner to the answering agent; an accepted invite
      /// changes nothing here.
      /// </summary>
      public void HandleGoSession2(ChatConnection conn,string guid, bool accept) {
         SupportGoSessionItem item = this.FindItem(new ChatGuid(guid)) as SupportGoSessionItem;
         if (item == null) {
            this.Manager.PushSTCMessage(conn,"LSAGENT_COMMAND",null,"GOSESSION2","EXPIRED");
            return;
         }
         SupportCustomerItem customeritem = (SupportCustomerItem)this.customerhash[item.CustomerId.UniqueId];
         if (customeritem == null) {
            this.Manager.PushSTCMessage(conn,"LSAGENT_COMMAND",null,"GOSESSION2","EXPIRED");
            return;
         }

         if (accept && item.Transfer) {
            SupportSessionChannel channel = (SupportSessionChannel)this.Portal.GetPlace("SupportSession:" + customeritem.Identity.UniqueId);
            customeritem.Agent = conn.Identity;
            Manager.UpdatePlaceItem(customeritem);
            channel.SetOwnerAgent(conn.Identity);
         }

         // The request item is removed with ACCEPT or REJECT as the reason, whichever was
         // answered.
         Manager.RemovePlaceItem(item,(accept?"ACCEPT":"REJECT"));
      }


      /// <summary>
      /// Stores a new feedback, broadcasts it to agents as FEEDBACK, and mails it to the system's
      /// default address.
      /// </summary>
      public void AddFeedback(ChatIdentity logonUser,string name,string email,string title,string content) {
         SupportFeedback newone = new SupportFeedback();
         newone.FbTime = DateTime.Now;
         newone.Name = name;
         newone.Email = email;
         newone.Title = title;
         newone.Content = content;
         // A logged-on sender contributes their id and display name; without a login the typed
         // name is used as the display name and no customer id is set.
         if (logonUser != null) {
            newone.CustomerId = logonUser.UniqueId;
            newone.DisplayName = logonUser.DisplayName;
         }
         else {
            newone.DisplayName = name;
         }
         this.Portal.DataManager.AddFeedback(newone);
         this.SendFeedbacks(newone,"FEEDBACK");

         Strings strings = ChatApi.Strings;
         // Both format strings receive name, email, title and content as arguments 0 to 3.
         string mailtitle = string.Format(strings.GetString("FEEDBACKEMAILTITLEFORMAT"),name,email,title,content);
         string mailcontent = string.Format(strings.GetString("FEEDBACKEMAILCONTENTFORMAT"),name,email,title,content);
         ChatSystem.Instance.SendMail(mailtitle,mailcontent,ChatSystem.Instance.DefaultMailAddress);
      }

      /// <summary>
      /// Sets an agent's comment on a feedback, recording the commenter's display name, and
      /// broadcasts FEEDBACKUPDATE; an unknown id does nothing.
      /// </summary>
      public void SetFeedbackComment(ChatConnection conn,int feedbackid,string comment) {
         SupportFeedback feedback = this.Portal.DataManager.LoadFeedback(feedbackid);
         if (feedback != null) {
            feedback.Comment = comment;
            feedback.CommentBy = conn.Identity.DisplayName;
            this.Portal.DataManager.UpdateFeedback(feedback);
            this.SendFeedbacks(feedback,"FEEDBACKUPDATE");
         }
      }

      public void DeleteFeedback(ChatConnection conn,int feedbackid) {
         // The record is loaded before deletion so its fields can still be broadcast; the delete
         // call runs even when nothing was found.
         SupportFeedback feedback  = this.Portal.DataManager.LoadFeedback(feedbackid);
         this.Portal.DataManager.DeleteFeedback(feedbackid);
         if (feedback == null)
            return;
         this.SendFeedbacks(feedback,"FEEDBACKDELETE");
      }


      /// <summary>
      /// Sends one customer's past sessions framed by CUSTOMERSESSIONSTART and CUSTOMERSESSIONEND.
      /// Each record carries 16 fields, with both times as UTC ticks.
      /// </summary>
      public void LoadCustomerSessions(ChatConnection conn,string customerid) {
         this.Manager.PushSTCMessage(conn,"CUSTOMERSESSIONSTART",null);

         SupportSession[] sessions = this.Portal.DataManager.LoadCustomerSessions(customerid);
         foreach (SupportSession session in sessions) {
            this.Manager.PushSTCMessage(conn,"CUSTOMERSESSION",null,session.SessionId.ToString()
               ,session.BeginTime.ToUniversalTime().Ticks.ToString() 
               ,session.DepartmentId.ToString() ,session.AgentUserId ,session.CustomerId ,session.DisplayName 
               ,session.ActiveTime.ToUniversalTime().Ticks.ToString(), session.Email, session.IPAddress 
               ,session.Culture, session.Platform, session.Browser, session.AgentRating.ToString()
               ,session.SessionData ,session.Url, session.Referrer );
         }
         this.Manager.PushSTCMessage(conn,"CUSTOMERSESSIONEND",null);
      }

      /// <summary>
      /// Same framing and 16-field record as the customer listing, using AGENTSESSION messages for
      /// one agent.
      /// </summary>
      public void LoadAgentSessions(ChatConnection conn,string agentid) {
         this.Manager.PushSTCMessage(conn,"AGENTSESSIONSTART",null);

         SupportSession[] sessions = this.Portal.DataManager.LoadAgentSessions(agentid);
         foreach (SupportSession session in sessions) {
            this.Manager.PushSTCMessage(conn,"AGENTSESSION",null,session.SessionId.ToString()
               ,session.BeginTime.ToUniversalTime().Ticks.ToString() 
               ,session.DepartmentId.ToString() ,session.AgentUserId ,session.CustomerId ,session.DisplayName 
               ,session.ActiveTime.ToUniversalTime().Ticks.ToString(), session.Email, session.IPAddress 
               ,session.Culture, session.Platform, session.Browser, session.AgentRating.ToString()
               ,session.SessionData,session.Url, session.Referrer );
         }
         this.Manager.PushSTCMessage(conn,"AGENTSESSIONEND",null);
      }


      /// <summary>
      /// args[1] and args[2] are start and end days in yyyy-MM-dd, and args[3] to args[8] are
      /// filters, so the array needs at least 9 entries. A day that does not match the format
      /// throws FormatException.
      /// </summary>
      public void DeleteAgentSessions(ChatConnection conn,string[] args) {
         DateTime begintime = DateTime.ParseExact(args[1] ,"yyyy-MM-dd",null);
         DateTime endtime = DateTime.ParseExact(args[2],"yyyy-MM-dd",null);
         // Adding one day and subtracting one minute turns an end day D into D at 23:59:00, so the
         // range covers the whole end day up to that minute.
         endtime = endtime.AddDays(1);
         endtime = endtime.AddMinutes(-1);
         string agentid = args[3];
         string departmentid = args[4];
         string customer = args[5];
         string email = args[6];
         string ipaddr = args[7];
         string culture = args[8];
         this.Portal.DataManager.DeleteAgentSessions(begintime,endtime,agentid,departmentid
            ,customer,email,ipaddr,culture);
      }

      /// <summary>
      /// Parses the same arguments and date range as DeleteAgentSessions, then replies with the
      /// AGENTSESSION framing so the client can reuse its agent-history handling.
      /// </summary>
      public void SearchAgentSessions(ChatConnection conn,string[] args) {
         DateTime begintime = DateTime.ParseExact(args[1] ,"yyyy-MM-dd",null);
         DateTime endtime = DateTime.ParseExact(args[2],"yyyy-MM-dd",null);
         endtime = endtime.AddDays(1);
         endtime = endtime.AddMinutes(-1);
         string agentid = args[3];
         string departmentid = args[4];
         string customer = args[5];
         string email = args[6];
         string ipaddr = args[7];
         string culture = args[8];
         this.Manager.PushSTCMessage(conn,"AGENTSESSIONSTART",null);
         SupportSession[] sessions = this.Portal.DataManager.SearchAgentSessions(begintime,endtime,agentid,departmentid
            ,customer,email,ipaddr,culture);
         foreach (SupportSession session in sessions) {
            this.Manager.PushSTCMessage(conn,"AGENTSESSION",null,session.SessionId.ToString()
               ,session.BeginTime.ToUniversalTime().Ticks.ToString() 
               ,session.DepartmentId.ToString() ,session.AgentUserId ,session.CustomerId ,session.DisplayName 
               ,session.ActiveTime.ToUniversalTime().Ticks.ToString(), session.Email, session.IPAddress 
               ,session.Culture, session.Platform, session.Browser, session.AgentRating.ToString()
               ,session.SessionData,session.Url, session.Referrer );
         }
         this.Manager.PushSTCMessage(conn,"AGENTSESSIONEND",null);
      }

      /// <summary>
      /// Replays a stored session's messages between SESSIONMESSAGESTART and SESSIONMESSAGEEND.
      /// Each message has an empty first field, sender id and name, text, html, target id and name,
      /// "0" and UTC ticks.
      /// </summary>
      public void LoadSessionMessages(ChatConnection conn,int sessionid) {
         this.Manager.PushSTCMessage(conn,"SESSIONMESSAGESTART",null);

         ChatMsgData[] msgs = this.Portal.DataManager.LoadSessionMessages(sessionid);
         foreach (ChatMsgData msg in msgs) {
            this.Manager.PushSTCMessage(conn,"SESSIONMESSAGE",null
               ,"",msg.SenderId,msg.Sender,msg.Text,msg.Html,msg.TargetId,msg.Target,"0",
               msg.Time.ToUniversalTime().Ticks.ToString());
         }
         this.Manager.PushSTCMessage(conn,"SESSIONMESSAGEEND",null);
      }
      public void LoadSetting(ChatConnection conn,string name) {
         // Only names starting with "LS" may be read; anything else throws.
         if (name.StartsWith("LS") == false) {
            throw new Exception("Invalid Setting");
         }
         string data = this.Portal.DataManager.LoadSetting(name);
         this.Manager.PushSTCMessage(conn,"LOADSETTING",null,name,data);
      }

      /// <summary>
      /// Same "LS" prefix rule as LoadSetting; the saved value is echoed back as a SAVESETTING
      /// reply.
      /// </summary>
      public void SaveSetting(ChatConnection conn,string name ,string data) {
         if (name.StartsWith("LS") == false) {
            throw new Exception("Invalid Setting");
         }
         this.Portal.DataManager.SaveSetting(name,data);
         this.Manager.PushSTCMessage(conn,"SAVESETTING",null,name ,data);
      }
      /// <summary>
      /// Stores an uploaded file and posts a download link into the chat as if the sender had typed
      /// it.
      /// </summary>
      public void SaveFile(ChatConnection conn,string filename, string base64data) {
         // Invalid base64 throws FormatException before anything is written.
         byte[] bindata = Convert.FromBase64String(base64data);
         string mimetype = MimeTypes.GetMimeType(filename);
         string subpath = DateTime.Now.ToString("yyyy-MM-dd");
         string guid = Guid.NewGuid().ToString();
         // Files are grouped by upload day and stored under a fresh GUID name, so two uploads with
         // the same file name do not collide.
         string savepath = "ZalroRioSendFiles/" + subpath + "/" + guid + ".licx";
         string realpath = System.IO.Path.Combine(System.Web.HttpRuntime.AppDomainAppPath ,savepath);
         string directory = System.IO.Path.GetDirectoryName(realpath);
         if (System.IO.Directory.Exists(directory) == false) {
            System.IO.Directory.CreateDirectory(directory);
         }

         // FileMode.Create replaces any existing file at that path.
         using (FileStream fs = new FileStream(realpath,FileMode.Create,FileAccess.Write)) {
            fs.Write(bindata,0,bindata.Length);
         }

         // Size is shown in whole thousands of bytes with integer division; for example, 2,500,000
         // bytes gives "2,500", and anything under 1000 bytes shows "0". The text form omits the
         // "KB" that the HTML form adds.
         string packedtext = filename + "(" + (bindata.Length/1000).ToString("###,##0")+")";
         // The file name is URL-encoded inside the query, and the whole URL and visible name are
         // HTML-encoded when put into the link.
         string url = "DownloadFile.ashx?date=" + subpath + "&guid=" + guid + "&filename=" + System.Web.HttpUtility.UrlEncode(filename) + "&mime=" +
            mimetype;
         string packedhtml = "<a target='_blank' href='" + System.Web.HttpUtility.HtmlEncode(url) + "'>" 
            + System.Web.HttpUtility.HtmlEncode(filename) + "(" + (bindata.Length/1000).ToString("###,##0") + "KB)</a>";
         // The link goes through the normal user-message path for this connection, with text and
         // html in the first two slots.
         this.Manager.HandleCTSUserMessage(conn,null,new string[]{packedtext,packedhtml,null,null,null});
      }

      /// <summary>
      /// Sends subject and content to the given recipient through the chat system's mailer.
      /// </summary>
      public void SendMail(ChatConnection conn,string from, string to, string subject ,string content) {
         ChatSystem.Instance.SendMail(subject,content,to);
      }

      public void LoadCustomerData(ChatConnection conn,string userid) {
         string data = this.Portal.DataManager.GetCustomerData(userid);
         this.Manager.PushSTCMessage(conn,"LSAGENT_COMMAND",null,"CUSTOMERDATA",userid,data);
      }
      public void LoadSessionData(ChatConnection conn,string sessionid) {
         string data = this.Portal.DataManager.GetSessionData(sessionid); 
         this.Manager.PushSTCMessage(conn,"LSAGENT_COMMAND",null,"SESSIONDATA",sessionid,data);
      }
      public void SaveCustomerData(ChatConnection conn,string userid,string data) {
         this.Portal.DataManager.SetCustomerData(userid,data);
         // Saving echoes the same CUSTOMERDATA reply that loading sends, so the client handles
         // both with one message type.
         this.Manager.PushSTCMessage(conn,"LSAGENT_COMMAND",null,"CUSTOMERDATA",userid,data);
      }
      public void SaveSessionData(ChatConnection conn,string sessionid,string data) {
         this.Portal.DataManager.SetSessionData(sessionid,data);
         // Same echo as SaveCustomerData, using the SESSIONDATA reply.
         this.Manager.PushSTCMessage(conn,"LSAGENT_COMMAND",null,"SESSIONDATA",sessionid,data);
      }


      /// <summary>
      /// Pushes a SYS_ANNOUNCEMENT to every connection of every started support session, through
      /// each session's own manager, and then to every agent in this room.
      /// </summary>
      public void SendAnnouncement(ChatConnection conn,string text,string html)
      {
         string msg = ChatUtility.JoinToMsg("SYS_ANNOUNCEMENT",null,text,html);
         foreach (ChatChannel channel in this.Portal.GetStartedChannels()) {
            SupportSessionChannel ssc = channel as SupportSessionChannel;
            if (ssc != null) {
               foreach (ChatConnection oconn in ssc.GetAllConnections()) {
                  ssc.Manager.PushSTCMessage(oconn,msg);
               }
            }
         }
         foreach (ChatConnection oconn in this.GetAllConnections()) {
            Manager.PushSTCMessage(oconn,msg);
         }
      }
      public void LoadServerStatus(ChatConnection conn)
      {
         this.Manager.PushSTCMessage(conn,"SERVERSTATUS",null,GetServerStatusXml() );
      }
      public string GetServerStatusXml() {
         return ServerStatusWriter.Dump(this);
      }

      /// <summary>
      /// Produces the XML server-status dump: a portal element, then a place for this room with its
      /// customers, then a place for each started support session.
      /// </summary>
      private class ServerStatusWriter
      {
         public static string Dump(SupportAgentChannel agentchannel) {
            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);
            // Output is indented with one tab per level for readability.
            xw.Indentation = 1;
            xw.IndentChar = '\t';
            xw.Formatting = Formatting.Indented;
            xw.WriteStartDocument();
            xw.WriteStartElement("portal");
            xw.WriteAttributeString("name",agentchannel.Portal.Name);
            ChatConnection[] conns = agentchannel.Portal.GetAllConnections();
            ChatChannel[] channels = agentchannel.Portal.GetStartedChannels();
            // These counts cover the whole portal, not just support channels.
            xw.WriteAttributeString("connections",conns.Length.ToString());
            xw.WriteAttributeString("channels",channels.Length.ToString());

            xw.WriteStartElement("place");
            WritePlace(xw,agentchannel);
            // Customers are listed from the index table, because they are not ChatPlaceUser items
            // and so are skipped by WritePlace's users list.
            xw.WriteStartElement("customers");
            foreach (SupportCustomerItem customer in agentchannel.customerhash.Values) {
               xw.WriteStartElement("customer");
               customer.Dump(xw);
               xw.WriteEndElement();
            }
            xw.WriteEndElement();
            xw.WriteEndElement();

            // Only support session channels are dumped; other started channels appear in the
            // channel count alone.
            foreach (ChatChannel channel in channels) {
               if (channel is SupportSessionChannel) {
                  xw.WriteStartElement("place");
                  WritePlace(xw,channel);
                  xw.WriteEndElement();
               }
            }
            xw.WriteEndElement();
            xw.Flush();
            return sw.ToString();
         }

         /// <summary>
         /// Writes a place's attributes, then its connections and present users as child elements;
         /// non-user items are skipped.
         /// </summary>
         private static void WritePlace(XmlTextWriter xw,ChatPlace place) {
            xw.WriteAttributeString("class",place.GetType().Name);
            xw.WriteAttributeString("guid",(string)place.ObjectGuid);
            xw.WriteAttributeString("name",place.PlaceName);
            xw.WriteAttributeString("title",place.PlaceTitle);
            // The connections attribute is written after place.Dump, and XmlTextWriter only
            // accepts attributes before any child content. Dump must therefore leave the element
            // open for attributes.
            place.Dump(xw);
            ChatConnection[] conns = place.GetAllConnections();
            xw.WriteAttributeString("connections",conns.Length.ToString());
            ChatPlaceItem[] items = place.GetAllItems();

            xw.WriteStartElement("connections");
            foreach (ChatConnection conn in conns) {
               WriteConnection(xw,conn);
            }
            xw.WriteEndElement();

            xw.WriteStartElement("users");
            foreach (ChatPlaceItem item in items) {
               if (item is ChatPlaceUser) {
                  WritePlaceItem(xw,item);
               }
            }
            xw.WriteEndElement();
         }

         private static void WriteConnection(XmlTextWriter xw,ChatConnection conn) {
            xw.WriteStartElement("connection");
            xw.WriteAttributeString("guid",(string)conn.ObjectGuid);
            xw.WriteAttributeString("name",conn.Identity.DisplayName);
            // login is "0" for anonymous identities and "1" otherwise.
            xw.WriteAttributeString("login",conn.Identity.IsAnonymous ? "0" : "1");
            xw.WriteAttributeString("id",conn.Identity.UniqueId);
            xw.WriteAttributeString("ip",conn.Identity.IPAddress);
            // Both times are written as local yyyy-MM-dd HH:mm:ss strings.
            xw.WriteAttributeString("start",conn.ObjectTime.ToString("yyyy-MM-dd HH:mm:ss"));
            xw.WriteAttributeString("active",conn.ActivateTime.ToString("yyyy-MM-dd HH:mm:ss"));
            xw.WriteEndElement();
         }

         private static void WritePlaceItem(XmlTextWriter xw,ChatPlaceItem item) {
            // The element is named after the item's runtime type, so each item class gets its own
            // tag.
            xw.WriteStartElement(item.GetType().Name);
            xw.WriteAttributeString("guid",(string)item.ObjectGuid);
            // Only the time of day is kept for items, unlike connections, which also record the
            // date.
            xw.WriteAttributeString("time",item.ObjectTime.ToString("HH:mm:ss"));
            item.Dump(xw);
            xw.WriteEndElement();
         }
      }
         
   }
}
