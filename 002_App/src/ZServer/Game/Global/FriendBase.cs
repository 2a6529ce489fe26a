/*
 * Stores, for each user, the friends that user has added, with per-friend access flags, in one
 * JSON file that Init loads and Save rewrites after each change. dicFriend indexes the same
 * FriendList objects as data.friendLists by owner id, and every public method runs under lockData.
 * Lists are one-directional: AddFriend touches only the owner's list, and GetFriendList answers
 * the reverse question of who has listed a given user.
 */
using System.Collections.Generic;
using ZData;
using System.IO;
using Newtonsoft.Json;

namespace ZServer.Game.Global
{
    /// <summary>
    /// Serialized root holding the owners' friend lists.
    /// </summary>
    public class FriendData
    {
        public List<FriendList> friendLists = new List<FriendList>();
    }

    public static class FriendBase
    {
        static FriendData data = new FriendData();
        static string dataPath = "data/game/friends.json";

        static object lockData = new object();

        /// <summary>
        /// Owner id to list, sharing objects with data.friendLists; a repeated owner id in the file
        /// makes Init throw.
        /// </summary>
        static Dictionary<uint, FriendList> dicFriend = new Dictionary<uint, FriendList>();

        public static void Init()
        {
            if (File.Exists(dataPath))
            {
                StreamReader sr = new StreamReader(dataPath);
                string json = sr.ReadToEnd();
                sr.Close();
                data = JsonConvert.DeserializeObject<FriendData>(json);
                for (int i = 0; i < data.friendLists.Count; i++)
                {
                    dicFriend.Add(data.friendLists[i].userId, data.friendLists[i]);
                }
            }
            else
            {
                Save();
            }
        }
        private static void Save()
        {
            StreamWriter sw = new StreamWriter(dataPath, false);
            string json = JsonConvert.SerializeObject(data);
            sw.Write(json);
            sw.Close();
        }

        /// <summary>
        /// Creates the owner's list on first use with this friend. Later calls skip a friend
        /// already listed and add nothing once GameConst.maxFriends is reached. Returns the owner's
        /// current list and saves only when something was added.
        /// </summary>
        public static FriendList AddFriend(uint userId, uint friendId)
        {
            lock (lockData)
            {
                if (!dicFriend.ContainsKey(userId))
                {
                    var list = new FriendList();
                    list.userId = userId;
                    list.friends.Add(new Friend() { userId = friendId });
                    data.friendLists.Add(list);
                    dicFriend.Add(userId, list);
                    Save();
                }
                else
                {
                    // The limit is checked only for an existing list; a new list always starts
                    // with its one entry.
                    if (dicFriend[userId].friends.Count >= GameConst.maxFriends)
                        return dicFriend[userId];
                    if (dicFriend[userId].friends.Find(f => f.userId == friendId) == null)
                    {
                        dicFriend[userId].friends.Add(new Friend() { userId = friendId });
                        Save();
                    }
                }
                return dicFriend[userId];
            }
        }
        /// <summary>
        /// Null when the owner has no list; otherwise returns the list, saving only if the friend
        /// was removed.
        /// </summary>
        public static FriendList RemoveFriend(uint userId, uint friendId)
        {
            lock (lockData)
            {
                if (!dicFriend.ContainsKey(userId))
                    return null;
                var friend = dicFriend[userId].friends.Find(f => f.userId == friendId);
                if (friend != null)
                {
                    dicFriend[userId].friends.Remove(friend);
                    Save();
                }
                return dicFriend[userId];
            }
        }
        /// <summary>
        /// Finds or creates this type's access entry on the friend and sets its flag, so each type
        /// appears at most once per friend. Returns null when the owner has no list; makes no
        /// change when the friend is not listed.
        /// </summary>
        public static FriendList SetAccess(uint userId, uint friendId, FriendAccessType accessType, bool isAccess)
        {
            lock (lockData)
            {
                if (!dicFriend.ContainsKey(userId))
                    return null;
                var friend = dicFriend[userId].friends.Find(f => f.userId == friendId);
                if (friend != null)
                {
                    var ac = friend.accesses.Find(f => f.type==accessType);
                    if(ac==null)
                    {
                        ac = new FriendAccess() { type = accessType };
                        friend.accesses.Add(ac);
                    }
                    ac.isAccess = isAccess;
                    Save();
                }
                return dicFriend[userId];
            }
        }

        /// <summary>
        /// Reverse lookup: maps each other owner id to the Friend entry in which that owner lists
        /// userId, skipping userId's own list. Example: if users 5 and 9 both listed 3, the result
        /// for 3 has keys 5 and 9.
        /// </summary>
        public static Dictionary<uint, Friend> GetFriendList(uint userId)
        {
            lock (lockData)
            {
                Dictionary<uint, Friend> friends = new Dictionary<uint, Friend>();
                for (int i = 0; i < data.friendLists.Count; i++)
                {
                    if (data.friendLists[i].userId == userId)
                        continue;
                    var f = data.friendLists[i].friends.Find(c => c.userId == userId);
                    if (f != null)
                        friends.Add(data.friendLists[i].userId, f);
                }
                return friends;
            }
        }
        public static FriendList GetFriend(uint userId)
        {
            lock (lockData)
            {
                if (dicFriend.ContainsKey(userId))
                    return dicFriend[userId];
                return null;
            }
        }
    }
}
