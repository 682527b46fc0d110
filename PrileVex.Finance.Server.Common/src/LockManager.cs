/*
 * Keeps one process-wide table of named locks, where each LockBase subclass builds its lock id
 * from its ToString result. activeLocks maps each id to a LockInfo, which records either one
 * exclusive holder or a count of sharers. userLocks maps each user id to the ids granted to that
 * user, and the release paths use this list. Each public lock or unlock method takes activeLocks
 * and then userLocks, and then calls a private Unsafe helper that expects both locks to be held
 * already. CountOfUsing is a separate set of named counters with its own lock.
 */
using PrileVex.Finance.Common;
using System;
using System.Collections.Generic;

namespace PrileVex.Finance.Server.Common
{
    public class LockManager
    {
        /// <summary>
        /// Created on the first GetInstance call; because the constructor is private, this is the
        /// only instance.
        /// </summary>
        private static LockManager _instance;
        /// <summary>
        /// Lock id to state. Entries are added on the first request for an id and are then reused
        /// by later requests for that id.
        /// </summary>
        private Dictionary<string, LockInfo> activeLocks = new Dictionary<string, LockInfo>();
        /// <summary>
        /// User id to the lock ids granted to that user. A shared lock granted twice to the same
        /// user appears twice, so it needs two releases.
        /// </summary>
        private Dictionary<int, List<string>> userLocks = new Dictionary<int, List<string>>();
        /// <summary>
        /// Named counters for CountOfUsing, guarded by locking this dictionary itself rather than
        /// the two lock tables.
        /// </summary>
        private Dictionary<string, int> m_gdCountOfUsing = new Dictionary<string, int>();

        private LockManager() { }

        public static LockManager GetInstance()
        {
            // Locking the type object stops two first callers from each creating their own
            // instance.
            lock (typeof(LockManager))
            {
                if (_instance == null)
                {
                    _instance = new LockManager();
                }
            }
            return _instance;
        }

        /// <summary>
        /// Caller must hold both dictionary locks. An exclusive request succeeds only when the id
        /// has no sharers and no exclusive holder. A shared request fails while any exclusive
        /// holder exists, even when that holder is the same user. On failure, engrossUserID
        /// receives the user id stored in the LockInfo; otherwise it is 0.
        /// </summary>
        private bool UnsafeAddLock(LockBase aLock, out int engrossUserID)
        {
            string lockid = aLock.ToString();
            LockInfo lockinfo = null;
            engrossUserID = 0;
            if (!activeLocks.TryGetValue(lockid, out lockinfo))
            {
                // The first requester's user id and module are stored; RemoveLockByUserAndModule
                // later matches on this module.
                lockinfo = new LockInfo(lockid, aLock.UserID, aLock.Module);
                activeLocks.Add(lockid, lockinfo);
            }
            if (aLock.LockLevel == LockLevelEnum.SingleUser) //排他锁
            {
                if (!lockinfo.SetSingleUserFlag(aLock.UserID, out engrossUserID))
                {
                    // A repeat exclusive request by the current holder reports success, but it
                    // returns before the id is listed again, so the user's list still holds one
                    // entry.
                    if (aLock.UserID == engrossUserID)
                        return true;
                    return false;
                }
            }
            else //共享
            {
                if (!lockinfo.IncShareCount())
                {
                    return false;
                }
            }
            List<string> locks;
            if (!userLocks.TryGetValue(aLock.UserID, out locks))
            {
                locks = new List<string>();
                userLocks.Add(aLock.UserID, locks);
            }
            // Each grant is recorded here so that the release methods can find it by user.
            locks.Add(lockid);
            return true;
        }

        public bool AddLock(LockBase aLock, out int engrossUserID)
        {
            bool ret;
            // Every public method takes activeLocks before userLocks. Keeping this order the same
            // everywhere stops two threads from each holding one lock while waiting for the other.
            lock (activeLocks)
            {
                lock (userLocks)
                {
                    ret=UnsafeAddLock(aLock, out engrossUserID);
                }
            }
            return ret;
        }

        /// <summary>
        ///  0:如果没有函数名就加入
        ///  1:+1
        ///  2:-1
        /// </summary>
        public int CountOfUsing(int iFlag, string sFunName)
        {
            int count;
            lock (m_gdCountOfUsing)
            {
                // A name not seen before is registered at 0, so flag 0 returns the current count
                // (0 for a new name). Flag 2 never goes below 0, and any other flag only reads.
                // Example: flags 1, 1, 2 on a new name return 1, 2, 1.
                if (!m_gdCountOfUsing.ContainsKey(sFunName))
                {
                    m_gdCountOfUsing.Add(sFunName, 0);
                }

                switch (iFlag)
                {
                    case 1:
                        m_gdCountOfUsing[sFunName] = m_gdCountOfUsing[sFunName] + 1;
                        break;
                    case 2:
                        if (m_gdCountOfUsing[sFunName] > 0)
                        {
                            m_gdCountOfUsing[sFunName] = m_gdCountOfUsing[sFunName] - 1;
                        }
                        break;
                }
                count = m_gdCountOfUsing[sFunName];
            }
            return count;
        }

        /// <summary>
        /// All or nothing. Locks are granted in array order; at the first failure, the ones already
        /// granted are released and false is returned, with engrossUserID taken from the failing
        /// lock.
        /// </summary>
        public bool AddLocks(LockBase[] locks, out int engrossUserID)
        {
            int i = 0;
            engrossUserID = 0;
            lock (activeLocks)
            {
                lock (userLocks)
                {
                    for (i = 0; i < locks.Length; i++)
                    {
                        if (!UnsafeAddLock(locks[i], out engrossUserID))
                        {
                            break;
                        }
                    }
                    // i stops short of the length only after a break. Example: with three locks
                    // where the second fails, i is 1, so only locks[0] is undone.
                    if (i < locks.Length)
                    {
                        for (int j = 0; j < i; j++)
                        {
                            UnsafeUnLock(locks[j]);
                        }
                        return false;
                    }
                    return true;
                }
            }
        }

        /// <summary>
        /// Releases one hold for each entry in the user's list, then drops the user. The LockInfo's
        /// current exclusive flag decides whether the exclusive hold is cleared or the share count
        /// is lowered.
        /// </summary>
        public void RemoveLockByUser(int userID)
        {
            List<string> locks = null;
            lock (activeLocks)
            {
                lock (userLocks)
                {
                    if (userLocks.TryGetValue(userID, out locks))
                    {
                        LockInfo info;
                        foreach (string s in locks)
                        {
                            info = null;
                            if (activeLocks.TryGetValue(s, out info))
                            {
                                if (info.SingleUserFlag)
                                    info.RemoveSingleUserFlag();
                                else
                                    info.DecShareCount();
                            }
                        }
                    }
                    userLocks.Remove(userID);
                }
            }
        }

        /// <summary>
        /// Walks the list backwards so that RemoveAt does not shift entries not yet visited. Only
        /// ids whose LockInfo module (set by the first requester) matches are released. The user
        /// entry is dropped once its list is empty.
        /// </summary>
        public void RemoveLockByUserAndModule(int userID, ModuleEnum moduleEnum)
        {
            List<string> locks = null;
            lock (activeLocks)
            {
                lock (userLocks)
                {
                    if (userLocks.TryGetValue(userID, out locks))
                    {
                        string s;
                        LockInfo info;
                        for (int i = locks.Count - 1; i >= 0; i--)
                        {
                            s = locks[i];
                            info = null;
                            if (activeLocks.TryGetValue(s, out info) && info.Module == moduleEnum)
                            {
                                locks.RemoveAt(i);
                                if (info.SingleUserFlag)
                                    info.RemoveSingleUserFlag();
                                else
                                    info.DecShareCount();
                            }
                        }
                        if (locks.Count <= 0)
                            userLocks.Remove(userID);
                    }
                }
            }
        }

        /// <summary>
        /// Caller must hold both dictionary locks. Nothing happens for an unknown id or a user with
        /// no list. Otherwise one occurrence is removed from that user's list.
        /// </summary>
        private void UnsafeUnLock(LockBase aLock)
        {
            string lockid = aLock.ToString();
            LockInfo lockinfo = null;
            if (activeLocks.TryGetValue(lockid, out lockinfo))
            {
                bool issame = false;
                List<string> locks = null;
                if (userLocks.TryGetValue(aLock.UserID, out locks))
                {
                    // The LockInfo is changed only when this user actually had the id listed, so
                    // releasing a lock granted to someone else leaves it in place.
                    issame = locks.IndexOf(lockid) >= 0;
                    locks.Remove(lockid);
                }
                else
                {
                    return;
                }
                if (issame)
                {
                    if (lockinfo.SingleUserFlag)
                        lockinfo.RemoveSingleUserFlag();
                    else
                        lockinfo.DecShareCount();
                }
            }
        }

        public void UnLock(LockBase aLock)
        {
            lock (activeLocks)
            {
                lock (userLocks)
                {
                    UnsafeUnLock(aLock);
                }
            }
        }

        /// <summary>
        /// Each lock is released independently; ids that are absent are skipped, and nothing is
        /// undone if one of them was not held.
        /// </summary>
        public void UnLocks(LockBase[] Locks)
        {
            int i;
            lock (activeLocks)
            {
                lock (userLocks)
                {
                    for (i = 0; i < Locks.Length; i++)
                    {
                        UnsafeUnLock(Locks[i]);
                    }
                }
            }
        }

        /// <summary>
        /// 其他用户中谁持有该锁而使其无法加上：独占用户(没有时为-1)；
        /// 要加的是独占锁时还有共享用户(没有时为null)
        /// </summary>
        public void GetLockHolders(LockBase aLock, out int singleUserID, out int[] shareUserIDs)
        {
            string lockid = aLock.ToString();
            LockInfo lockinfo = null;
            singleUserID = -1;
            shareUserIDs = null;
            lock (activeLocks)
            {
                lock (userLocks)
                {
                    // An id never requested has no holders, so both outputs keep their defaults.
                    if (!activeLocks.TryGetValue(lockid, out lockinfo))
                        return;
                    if (lockinfo.SingleUserFlag)
                    {
                        // If the requester is the exclusive holder, nothing is reported.
                        if (lockinfo.UserID != aLock.UserID)
                            singleUserID = lockinfo.UserID;
                        return;
                    }
                    // Sharers are searched only for an exclusive request, because a shared request
                    // does not conflict with them.
                    if (aLock.LockLevel != LockLevelEnum.SingleUser)
                        return;
                    List<int> users = new List<int>();
                    // Sharers are found by scanning every user's list for the id, excluding the
                    // requester; each user appears once, however many times they hold it.
                    foreach (KeyValuePair<int, List<string>> locks in userLocks)
                    {
                        if (locks.Key != aLock.UserID && locks.Value.Contains(lockid))
                            users.Add(locks.Key);
                    }
                    if (users.Count > 0)
                        shareUserIDs = users.ToArray();
                }
            }
        }

        /// <summary>
        /// Per-id state: an exclusive flag with its user, or a count of sharers. Its methods also
        /// lock the instance, although the manager already holds its dictionary locks when calling
        /// them.
        /// </summary>
        private class LockInfo
        {
            public readonly string ID;
            private int _ShareCount;
            private bool _SingleUserFlag;
            private ModuleEnum _Module;
            private int _userID;

            public ModuleEnum Module
            {
                get { return this._Module; }
            }

            public int UserID
            {
                get { return _userID; }
            }

            public bool SingleUserFlag
            {
                get { return _SingleUserFlag; }
            }

            public LockInfo(string id, int userID, ModuleEnum module)
            {
                this.ID = id;
                _userID = userID;
                this._Module = module;
            }

            /// <summary>
            /// Succeeds only with zero sharers and no exclusive holder. On failure, oldUserID
            /// receives the stored user id.
            /// </summary>
            public bool SetSingleUserFlag(int userid, out int oldUserID)
            {
                lock (this)
                {
                    if (_ShareCount == 0 && !_SingleUserFlag)
                    {
                        _SingleUserFlag = true;
                        _userID = userid;
                        oldUserID = 0;
                        return true;
                    }
                    else
                    {
                        oldUserID = _userID;
                        return false;
                    }
                }
            }

            /// <summary>
            /// Clears the flag and resets the user id to 0; the share count is not touched.
            /// </summary>
            public void RemoveSingleUserFlag()
            {
                lock (this)
                {
                    _SingleUserFlag = false;
                    _userID = 0;
                }
            }

            /// <summary>
            /// Refuses while an exclusive holder exists.
            /// </summary>
            public bool IncShareCount()
            {
                lock (this)
                {
                    if (_SingleUserFlag)
                    {
                        return false;
                    }
                    _ShareCount++;
                    return true;
                }
            }

            /// <summary>
            /// The share count never drops below 0.
            /// </summary>
            public void DecShareCount()
            {
                lock (this)
                {
                    if (_ShareCount > 0)
                    {
                        _ShareCount--;
                    }
                }
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;
                // Two LockInfo objects are equal when their ID strings match.
                return obj is LockInfo && this.ID == ((LockInfo)obj).ID;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }
    }

    /// <summary>
    /// The string from a subclass's ToString is the lock id, so two requests contend exactly when
    /// their strings are equal.
    /// </summary>
    public abstract class LockBase
    {
        /// <summary>
        /// This default is always replaced by the constructor's lockLevel argument.
        /// </summary>
        public readonly LockLevelEnum LockLevel = LockLevelEnum.Share;
        protected readonly int _userID;
        /// <summary>
        /// Set by every subclass except SystemLock, whose Module therefore stays at the enum's
        /// default value.
        /// </summary>
        protected ModuleEnum _Module;

        public LockBase(int userID, LockLevelEnum lockLevel)
        {
            this._userID = userID;
            this.LockLevel = lockLevel;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public int UserID
        {
            get { return _userID; }
        }

        public ModuleEnum Module
        {
            get { return _Module; }
        }
    }

    /// <summary>
    /// 系统级锁
    /// </summary>
    public sealed class SystemLock : LockBase
    {
        public SystemLock(int userID, LockLevelEnum lockLevel)
            : base(userID, lockLevel)
        {
        }

        public override string ToString()
        {
            // Every SystemLock has the same id, so all system locks contend with each other.
            return "1";
        }
    }

    /// <summary>
    /// 模块客户端的锁
    /// </summary>
    public sealed class ModuleLock : LockBase
    {
        public ModuleLock(int userID, ModuleEnum module, LockLevelEnum lockLevel)
            : base(userID, lockLevel)
        {
            this._Module = module;
        }

        public override string ToString()
        {
            // Example: module value 5 gives "25".
            return "2" + ((int)_Module).ToString();
        }
    }

    /// <summary>
    /// 功能锁
    /// </summary>
    public sealed class FunctionLock : LockBase
    {
        public readonly FunctionEnum FunctionType;

        public FunctionLock(int userID, ModuleEnum module, FunctionEnum function, LockLevelEnum lockLevel)
            : base(userID, lockLevel)
        {
            this._Module = module;
            this.FunctionType = function;
        }

        public override string ToString()
        {
            // The parts are joined with no separator. Example: module 2 and function 7 give "327".
            return "3" + ((int)_Module).ToString() + ((int)FunctionType).ToString();
        }
    }

    /// <summary>
    /// 数据锁,如锁定某个表具体某一行数据
    /// </summary>
    public sealed class DataLock : LockBase
    {
        public readonly DataEnum DataType;
        public readonly string DataValue;

        public DataLock(int userID, ModuleEnum module, DataEnum dataType, string dataValue, LockLevelEnum lockLevel)
            : base(userID, lockLevel)
        {
            this._Module = module;
            this.DataType = dataType;
            this.DataValue = dataValue;
        }

        public override string ToString()
        {
            // Example: module 2, data type 3 and value "A01" give "423_A01".
            return "4" + ((int)_Module).ToString() + ((int)DataType).ToString() + "_" + DataValue;
        }
    }
}
