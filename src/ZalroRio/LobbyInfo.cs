/*
 * Snapshot of a lobby's visible members for display. Under a lock on the portal, LoadPortalData
 * counts the users of the lobby's place who are neither appearing offline nor OFFLINE, and stores
 * their display names joined by "|". JoinClient later re-splits that string and joins it with a
 * separator the caller chooses. The id and name come from the wrapped lobby.
 */
using System;
using System.Text;

namespace ZalroRio
{
    [Serializable]
    public class LobbyInfo
    {
        private IChatLobby _lobby;
        private string _clients;
        private int _clientcount = 0;

        public LobbyInfo()
        {
            // Always throws, so instances must be built around a lobby.
            throw new NotSupportedException();
        }
        public LobbyInfo(IChatLobby lobby)
        {
            _lobby = lobby;
        }

        internal void LoadPortalData(ChatPortal portal)
        {
            // The count is reset before the lock. A place that has not started leaves the count at
            // zero and an empty name list.
            _clientcount = 0;
            lock (portal)
            {
                if (!portal.IsPlaceStarted("Lobby-" + Lobby.LobbyId))
                {
                    _clients = "";
                    return;
                }

                ChatPlace place = portal.GetPlace("Lobby-" + Lobby.LobbyId);
                StringBuilder nameList = new StringBuilder();
                foreach (ChatPlaceUser user in place.GetAllUsers())
                {
                    if (user.AppearOffline || user.OnlineStatus == "OFFLINE")
                    {
                        continue;
                    }
                    _clientcount++;
                    if (nameList.Length != 0)
                    {
                        nameList.Append("|");
                    }
                    nameList.Append(user.DisplayName);
                }
                _clients = nameList.ToString();
            }
        }



        public IChatLobby Lobby
        {
            get
            {
                return _lobby;
            }
        }

        public int LobbyId
        {
            get
            {
                return Lobby.LobbyId;
            }
        }

        public string Name
        {
            get
            {
                return Lobby.Title;
            }
        }

        public int ClientCount
        {
            get
            {
                return _clientcount;
            }
        }

        /// <summary>
        /// For example, "ann|bob" with ", " gives "ann, bob". Before LoadPortalData runs, _clients
        /// is null and this throws.
        /// </summary>
        public string JoinClient(string splitter)
        {
            return String.Join(splitter, _clients.Split('|'));
        }
    }
}
