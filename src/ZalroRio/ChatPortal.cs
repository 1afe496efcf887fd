/*
 * Manages one named chat portal: its lazily loaded settings and data manager, a single messenger
 * place, named channels created on demand, and the live connections. GetPlace is the way in for
 * places. It returns the messenger for the name "Messenger" in any case, or finds or creates a
 * channel, and logs PLACEADDED when it starts a new one; closing a place logs PLACEREMOVED and
 * then disposes it. Maintain sweeps expired places and connections periodically, and Dispose ends
 * the messenger and every channel. No member takes a lock, so callers that share a portal
 * serialize on it, as ChatApi does.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.ComponentModel.Design;
using System.Security.Permissions;

namespace ZalroRio
{
    /// <summary>
    /// Subclasses must supply CreateDataManagerInstance; they may also override the connection,
    /// messenger and channel factories.
    /// </summary>
    public abstract class ChatPortal : IDisposable
    {
        private String name;
        /// <summary>
        /// Cached portal info that stays null until Info is first read, and again after ResetInfo.
        /// </summary>
        private IChatPortalInfo _info;

        public ChatPortal(String name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            this.name = name;
        }

        public String Name
        {
            get
            {
                return name;
            }
        }

        /// <summary>
        /// Loads the info through the data manager on first use and reuses it afterwards; after
        /// ResetInfo, the next read loads it again.
        /// </summary>
        public IChatPortalInfo Info
        {
            get
            {
                if (_info == null)
                {
                    _info = DataManager.GetPortalInfo();
                }

                return _info;
            }
        }

        public void ResetInfo()
        {
            _info = null;
        }

        public Hashtable LoadProperties()
        {
            return Info.LoadProperties();
        }

        public String GetProperty(String name)
        {
            return Info.GetProperty(name);
        }

        /// <summary>
        /// Changes the cached info first and then passes that same object to UpdatePortalInfo, so
        /// the stored copy includes the new value.
        /// </summary>
        public void SetProperty(String name, String value)
        {
            Info.SetProperty(name, value);
            DataManager.UpdatePortalInfo(Info);
        }

        /// <summary>
        /// Returns defaultValue for null, empty or unparsable text. For example, "42" gives 42,
        /// while "abc" or "99999999999", which overflows Int32, gives the default.
        /// </summary>
        public int GetProperty(String name, int defaultValue)
        {
            String value = GetProperty(name);
            if (value == null || value == "")
            {
                return defaultValue;
            }

            try
            {
                return Int32.Parse(value);
            }
            catch
            {
                return defaultValue;
            }
        }

        public virtual void Load()
        {
        }

        /// <summary>
        /// Live connections, keyed by object guid and searchable by identity.
        /// </summary>
        private ChatConnectionCollection connectionList =
            new ChatConnectionCollection();

        public ChatConnection FindConnection(ChatGuid guid)
        {
            return connectionList[guid];
        }

        public ChatConnection[] FindConnection(ChatIdentity identity)
        {
            return connectionList.Find(identity);
        }

        public ChatConnection[] GetAllConnections()
        {
            return connectionList.ToArray();
        }

        public int GetConnectionCount()
        {
            return connectionList.Count;
        }

        protected abstract ChatDataManager CreateDataManagerInstance();
        
        protected virtual ChatConnection CreateConnectionInstance(ChatIdentity identity)
        {
            return new ChatConnection(this, identity);
        }

        /// <summary>
        /// The connection is added to the list before OnConnect runs, so lookups made during
        /// OnConnect already find it.
        /// </summary>
        protected internal virtual ChatConnection AcceptConnection(ChatIdentity identity)
        {
            ChatConnection conn = CreateConnectionInstance(identity);
            
            connectionList.Add(conn);
            conn.OnConnect();
            
            return conn;
        }

        /// <summary>
        /// Removes the connection before OnDisconnect, so the handler no longer sees it in the
        /// list.
        /// </summary>
        protected internal virtual void CloseConnection(ChatConnection conn, String reason)
        {
            connectionList.Remove(conn.ObjectGuid);

            conn.OnDisconnect(reason);
        }

        private ChatDataManager _datamanager;

        /// <summary>
        /// Created once by the subclass factory on first access and kept for the portal's lifetime.
        /// </summary>
        public ChatDataManager DataManager
        {
            get
            {
                if (_datamanager == null)
                {
                    _datamanager = CreateDataManagerInstance();
                }
                return _datamanager;
            }
        }

        private ChatMessenger _messenger;

        protected virtual ChatMessenger CreateMessengerInstance()
        {
            return new ChatMessenger(this);
        }

        /// <summary>
        /// The new messenger is stored only after Init returns. If Init throws, the field stays
        /// null and the next read tries again, and IsMessengerStarted stays false until Init has
        /// finished.
        /// </summary>
        public ChatMessenger Messenger
        {
            get
            {
                if (_messenger == null)
                {
                    ChatMessenger messenger = CreateMessengerInstance();

                    messenger.Init();

                    _messenger = messenger;

                    DataManager.AsyncLogEvent(_messenger, null,
                        "PLACEADDED", _messenger.PlaceName);
                }

                return _messenger;
            }
        }

        public bool IsMessengerStarted
        {
            get
            {
                return (_messenger != null);
            }
        }

        /// <summary>
        /// Does nothing when no messenger is running; otherwise it logs PLACEREMOVED, disposes the
        /// messenger and clears the field, so a later Messenger read builds a new one.
        /// </summary>
        private void EndMessenger()
        {
            if (_messenger != null)
            {
                DataManager.AsyncLogEvent(_messenger, null,
                    "PLACEREMOVED", _messenger.PlaceName);

                _messenger.Dispose();
                _messenger = null;
            }
        }

        /// <summary>
        /// Accepts only the current messenger or a channel and throws for any other place.
        /// </summary>
        internal void RemovePlace(ChatPlace place)
        {
            if (place == _messenger)
            {
                EndMessenger();
            }
            else if (place is ChatChannel)
            {
               CloseChannel((ChatChannel)place);
            }
            else
            {
                throw new Exception("Unknown place:" + place.PlaceName);
            }
        }

        /// <summary>
        /// The keys compare without regard to case, and GetPlace and AddPlace also lowercase them
        /// before use.
        /// </summary>
        private Hashtable channelList = new Hashtable(
            new CaseInsensitiveHashCodeProvider(),
            new CaseInsensitiveComparer()
            );

        /// <summary>
        /// Removes the channel from the table before disposing it, so GetPlace will create a new
        /// channel under that name afterwards.
        /// </summary>
        private void CloseChannel(ChatChannel channel)
        {
            channelList.Remove(channel.PlaceName);

            DataManager.AsyncLogEvent(channel, null,
                "PLACEREMOVED", channel.PlaceName);

            channel.Dispose();
        }

        /// <summary>
        /// Only reports on places and never creates one; "Messenger" is matched in any case and
        /// tells whether the messenger field is set.
        /// </summary>
        public bool IsPlaceStarted(String name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            if (String.Compare(name, "Messenger", true) == 0)
            {
                return (_messenger != null);
            }

            String n = name.ToLower();
            ChatChannel channel = (ChatChannel)channelList[n];
            if (channel != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the messenger, an existing channel, or a newly created and initialized channel.
        /// When CreateChannel returns null, which the base class does for every name except
        /// "SupportAgent", nothing is cached and null is returned.
        /// </summary>
        public ChatPlace GetPlace(String name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            if (String.Compare(name, "Messenger", true) == 0)
            {
                return Messenger;
            }

            String n = name.ToLower();

            ChatChannel channel = (ChatChannel)channelList[n];

            if (channel == null)
            {
                channel = CreateChannel(name);
                if (channel == null)
                {
                    return null;
                }
                // Init runs before the channel is added to the table, so if Init throws, the
                // channel is never registered.
                channel.Init();

                channelList[n] = channel;

                DataManager.AsyncLogEvent(channel, null,
                    "PLACEADDED", channel.PlaceName);
            }

            return channel;
        }

        /// <summary>
        /// Registers an existing channel without calling Init or logging PLACEADDED; Hashtable.Add
        /// throws if the name is already taken.
        /// </summary>
        public void AddPlace(ChatChannel place)
        {
            String n = place.PlaceName.ToLower();
            channelList.Add(n, place);
        }

        public virtual ChatChannel CreateChannel(String name)
        {
            if (String.Compare(name, "SupportAgent", true) == 0)
            {
                return new SupportAgentChannel(this, "SupportAgent");
            }
            
            return null;
        }

        /// <summary>
        /// A snapshot array, so callers can close channels while looping over it without changing
        /// the collection they are iterating.
        /// </summary>
        public ChatChannel[] GetStartedChannels()
        {
            ChatChannel[] array = new ChatChannel[channelList.Count];
            channelList.Values.CopyTo(array, 0);
            return array;
        }

        /// <summary>
        /// Runs in this order: the messenger, each channel, expired connections and then the data
        /// manager. An exception from the messenger or from one channel is logged and does not stop
        /// the others, but failures in the last two steps propagate.
        /// </summary>
        public virtual void Maintain()
        {
            if (IsMessengerStarted)
            {
                try
                {
                    Messenger.Manager.Maintain();
                    if (Messenger.IsExpired)
                    {
                        EndMessenger();
                    }
                }
                catch (Exception ex)
                {
                    ChatSystem.Instance.LogException(ex);
                }
            }

            //Close expired channels
            ChatChannel[] array = GetStartedChannels();
            foreach (ChatChannel channel in array)
            {
                try
                {
                    channel.Manager.Maintain();

                    if (channel.IsExpired)
                    {
                        CloseChannel(channel);
                    }
                }
                catch (Exception ex)
                {
                    ChatSystem.Instance.LogException(ex);
                }
            }

            // The expired set is fetched as an array first, because CloseConnection removes
            // entries from the list being swept.
            ChatConnection[] conns = connectionList.GetExpiredConnections();
            foreach (ChatConnection conn in conns)
            {
                CloseConnection(conn, "EXPIRED");
            }

            DataManager.Maintain();
        }

        /// <summary>
        /// Ends the messenger and closes every channel, each with a PLACEREMOVED log; open
        /// connections and the data manager are left as they are.
        /// </summary>
        public virtual void Dispose()
        {
            EndMessenger();

            ChatChannel[] array = GetStartedChannels();
            foreach (ChatChannel channel in array)
            {
                CloseChannel(channel);
            }
        }
    }
}
