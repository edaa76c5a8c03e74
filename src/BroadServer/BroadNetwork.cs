/*
 * Runs a chat broadcast server on top of NetWorkLink. It accepts socket links and records each
 * link's IP and last activity time. Incoming bytes go through ReceiveRequest.Parse, which calls
 * back into the On* request handlers here, and chat messages are sent to every session joined to a
 * channel. InitInstance must run first to load configuration, create the listener and register the
 * periodic timeout check; the host then calls Update repeatedly and DestoryInstance to stop.
 * Register, unregister and send-chat requests are honored only from links whose IP equals the
 * configured game server address. Join requests that arrive before their user is registered wait
 * in a list until the registration comes.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using ServerUtility;
using ChatProtocolServer.ChatRequest;


#pragma warning disable CS8600 // 将 null 字面量或可能为 null 的值转换为非 null 类型。
#pragma warning disable CS8602 // 解引用可能出现空引用。
#pragma warning disable CS8632 // 只能在 "#nullable" 注释上下文内的代码中使用可以为 null 的引用类型的注释。
#pragma warning disable CS8618 // 在退出构造函数时，不可为 null 的变量必须包含非 null 值。请考虑声明为可以为 null。

namespace BroadServer
{
	/// <summary>
	/// 广播服务器
	/// </summary>
	public class BroadNetwork : NetWorkLink, ChatProtocolServer.ChatRequest.IReceiveRequest
	{
		private BasicService _service = null;

		private string _ServerName = "";
		/// <summary>
		/// Text form of the game server's IP; GetClientIP results are compared against it with
		/// Equals, so both sides must use the same dotted format.
		/// </summary>
		private string _GameServerIp = "";
		private string _Address = ".";
		private ushort _Port = 0;
		/// <summary>
		/// Upper bound of link ids passed to base.Create and the id range the timeout scan walks (0
		/// to _MaxUserConnect - 1).
		/// </summary>
		private int _MaxUserConnect = 1024;
		/// <summary>
		/// Shared instance created when the type is first used.
		/// </summary>
		private static BroadNetwork _instance = new BroadNetwork();

		private bool _shutdown = false;

		//超时踢线参数
		int _TimeOutValue = 60000;		//超时时间
		int _TimeOutCheck = 5000;		//每次心跳检查冷却时间
		int _TimeOutCheckNum = 1000;	//每次心跳检查请求数量
		/// <summary>
		/// Cursor for the round-robin timeout scan: the id of the last active link examined, so the
		/// next tick resumes just after it.
		/// </summary>
		int _lastTimeOutCheckID = -1;	//上次超时心跳检查ID

		/// <summary>
		/// Link id (ushort) to raw uint IP; an id missing here is treated as not connected by
		/// GetClientIP, OnClose, OnRecv and SvSendMsg.
		/// </summary>
		private Hashtable _clientIPs = new Hashtable();
		/// <summary>
		/// Link id to the DateTime of its accept or last received packet, read by the timeout scan.
		/// </summary>
		private Hashtable _clientActives = new Hashtable();
		/// <summary>
		/// Registered users by userID; each holds its channel name to ChannelUserInfo map used for
		/// broadcasting.
		/// </summary>
		Dictionary<int, ChatUserInfo> _chatUserList = new Dictionary<int, ChatUserInfo>();
		List<WaitChatUserInfo> _waitChatUserList = new List<WaitChatUserInfo>();	//未登录的加入频道用户,以防登录请求比频道登录请求慢的情况
		/// <summary>
		/// Session id to userID, filled when a registered user joins a channel; OnLeaveChannel and
		/// OnCloseClient use it to find the user from a session.
		/// </summary>
		Dictionary<short, int> _sidUserIDList = new Dictionary<short, int>();

		DateTime _lastNetPrintTime = DateTime.Now;
		long _SendBytes = 0;
		long _RecvBytes = 0;

		DateTime _lastLinkPrintTime = DateTime.Now;
		long _timeoutKickNum = 0;

		DateTime _lastMemoryPrintTime = DateTime.Now;
		DateTime _lastMemoryCheck = DateTime.Now;
		DateTime _lastGcTime = DateTime.Now;

		/// <summary>
		/// Session id to a Hashtable of operation name to the time it was last called, used by
		/// AddCall, RemoveCall and CheckCall.
		/// </summary>
		private Hashtable _callProtectList = new Hashtable();
		/// <summary>
		/// Session id to the single operation currently in progress on that session.
		/// </summary>
		private Hashtable _statusProtectList = new Hashtable();

		public BroadNetwork() { }

        public static BroadNetwork Instance
        {
            get
            {
                return _instance;
            }
        }

		#region 功能函数

		/// <summary>
		/// Current local time shifted by addInterval milliseconds; GetTime(0) is used throughout as
		/// "now".
		/// </summary>
		public DateTime GetTime
			(
			int addInterval
			)
		{
			return DateTime.Now.AddMilliseconds(addInterval);
		}
		
		/// <summary>
		/// Returns the dotted IP of a link, or an empty string when the id is not in _clientIPs;
		/// callers rely on that empty string to mean "no such link".
		/// </summary>
		private string GetClientIP(ushort id) { 
			string ret = "";
			lock (_clientIPs)
			{
				if (_clientIPs.Contains(id))
				{
					uint uiIP = (uint)_clientIPs[id];
					// The stored uint goes through ReverseIP before being handed to IPAddress, the
					// same conversion OnAccept uses for its log line.
					ret = new IPAddress(ReverseIP(uiIP)).ToString();
					if (ret == "") ret = "0.0.0.0";
				}
			}
			return ret;
		}

		#region 超时踢线逻辑

		/// <summary>
		/// 分批检测链接超时,每次检测数量由配置决定
		/// </summary>
		private void ClientLinkCheckTimer(int times, long elapsed, long nTimerID, object param)
		{
			// Locks _clientActives for the whole scan so OnAccept, OnRecv and OnCloseClient cannot
			// change it mid-pass.
			lock (_clientActives)
			{
				int beginCheckID = _lastTimeOutCheckID + 1;
				int currCheckNum = 0;
				int tmpTimeOutKickNum = 0;
				// First pass walks ids after the cursor up to _TimeOutCheckNum slots ahead,
				// stopping at _MaxUserConnect; only ids present in _clientActives count toward the
				// quota.
				for (int i = beginCheckID; i <= _lastTimeOutCheckID + _TimeOutCheckNum; ++i)
				{
					if (i < _MaxUserConnect)
					{
						if (_clientActives.Contains((ushort)i))
						{
							DateTime lastTime = Convert.ToDateTime(_clientActives[(ushort)i]);
							int interval = GetInterval(GetTime(0), lastTime);
							if (interval >= _TimeOutValue)
							{
								// Only links idle between one and three times _TimeOutValue get
								// the empty chat message; with 60000 that is idle from 60 s up to
								// just under 180 s, and longer-idle links get nothing here.
								if (interval < _TimeOutValue * 3)
								{
									//加强超时次数判断，防止误伤
									SvSendMsg((ushort)i, ChatProtocolServer.ChatCallback.SendCallback.ChatMessage(""
										, "", ""));
								}
							}
							// The quota counts active links examined, not ids visited, so sparse
							// id ranges are walked further.
							++currCheckNum;
							//最后一次检查的ID
							_lastTimeOutCheckID = i;
						}
					}
					else break;
				}
				//把剩余的审满
				int cycleNum = _TimeOutCheckNum - currCheckNum;
				// Wrap-around pass: fills the unused quota from id 0 but stays below beginCheckID.
				// Example: cursor 899, quota 1000, max 1024, 50 active ids in 900..1023 gives
				// cycleNum 950, so ids 0..899 are examined and the cursor ends on the last active
				// one among them.
				for (int i = 0; i < cycleNum; ++i)
				{
					if (i < beginCheckID)
					{
						if (_clientActives.Contains((ushort)i))
						{
							DateTime lastTime = Convert.ToDateTime(_clientActives[(ushort)i]);
							int interval = GetInterval(GetTime(0), lastTime);
							if (interval >= _TimeOutValue)
							{
								if (interval < _TimeOutValue * 3)
								{
									//加强超时次数判断，防止误伤
									SvSendMsg((ushort)i, ChatProtocolServer.ChatCallback.SendCallback.ChatMessage(""
										, "", ""));
								}
							}
							++currCheckNum;
							//最后一次检查的ID
							_lastTimeOutCheckID = i;
						}
					}
				}
				// Adds the per-tick kick count to the running total.
				_timeoutKickNum += tmpTimeOutKickNum;
			}
		}

		#endregion

		public int GetInterval
			(
			DateTime minuendTime
			, DateTime subtrahendTime
			)
		{
			// Difference in whole milliseconds, truncated; positive when minuendTime is later.
			return (int)((minuendTime - subtrahendTime).TotalMilliseconds);
		}

		/// <summary>
		/// xml特殊字符替换
		/// </summary>
		public string ConvertXmlSpecialChar(string oldStr)
		{
			// The ampersand is replaced first so the entities added by the later replacements are
			// not escaped again; e.g. "a<b" becomes "a&lt;b", whereas doing ampersand last would
			// turn it into "a&amp;lt;b".
			oldStr = HTBaseFunc.ReplaceStrAll(oldStr, "&", "&amp;");
			oldStr = HTBaseFunc.ReplaceStrAll(oldStr, "<", "&lt;");
			oldStr = HTBaseFunc.ReplaceStrAll(oldStr, ">", "&gt;");
			oldStr = HTBaseFunc.ReplaceStrAll(oldStr, "'", "&apos;");
			oldStr = HTBaseFunc.ReplaceStrAll(oldStr, "\"", "&quot;");
			return oldStr;
		}

		#endregion

		#region 网络基础

		/// <param name="service"></param>
		/// <param name="szConfigureFileName">本进程的配置文件路径</param>
        public void InitInstance(BasicService service, string szConfigureFileName)
        {
            _service = service;

            // Any failure below returns before base.Create, so no listener or timeout timer exists
            // and the server stays idle.
            bool result = XmlConfigure.Instance.XmlParseAppConfigure(szConfigureFileName);
            if (!result)
            {
                Console.WriteLine("Parse XmlConfigureFile: {0} Failed.", szConfigureFileName);
                return;
            }

            SvLogger.Init(XmlConfigure.Instance.GetAppConfigString("LogFile")
                , XmlConfigure.Instance.GetAppConfigString("LogFileLevel")
                , XmlConfigure.Instance.GetAppConfigString("LogConsoleLevel"));
            // Logging must be set up before the rest of the checks, since they report through
            // SvLogger.
            base.SetLogger(SvLogger.GetLogger());

            //配置如果有问题,必死无疑
            _ServerName = XmlConfigure.Instance.GetAppConfigString("ServerName");
            result = (_ServerName != "");
            if (!result)
            {
                SvLogger.Error("ServerName cannot be empty.");
                return;
            }

            _GameServerIp = XmlConfigure.Instance.GetAppConfigString("GameServerAddress");
            result = (_GameServerIp != "");
            if (!result)
            {
                SvLogger.Error("GameServerAddress cannot be empty.");
                return;
            }
            SvLogger.Info("ServerName = {0}.", _ServerName);
            PInvoker.SetConsoleTitle("BroadServer - " + _ServerName);

            // The address is only used in log lines; base.Create receives the port and connection
            // limit.
            _Address = HTBaseFunc.DealLocalIP(XmlConfigure.Instance.GetAppConfigString("Address"));
            _Port = (ushort)(XmlConfigure.Instance.GetAppConfigInt("Port"));

            //非必须配置，默认值1024
            try
            {
                _MaxUserConnect = XmlConfigure.Instance.GetAppConfigInt("MaxUserConnect");
                // Non-positive or unreadable values fall back to 1024, as do the other optional
                // settings to their own defaults.
                if (_MaxUserConnect <= 0) _MaxUserConnect = 1024;
            }
            catch { _MaxUserConnect = 1024; }
            SvLogger.Info("MaxUserConnect = {0}.", _MaxUserConnect);
            try
            {
                _TimeOutValue = XmlConfigure.Instance.GetAppConfigInt("TimeOutValue");
                if (_TimeOutValue <= 0) _TimeOutValue = 30000;
            }
            catch { _TimeOutValue = 30000; }
            SvLogger.Info("TimeOutValue = {0}.", _TimeOutValue);
            try
            {
                _TimeOutCheck = XmlConfigure.Instance.GetAppConfigInt("TimeOutCheck");
                if (_TimeOutCheck <= 0) _TimeOutCheck = 5000;
            }
            catch { _TimeOutCheck = 5000; }
            SvLogger.Info("TimeOutCheck = {0}.", _TimeOutCheck);
            try
            {
                _TimeOutCheckNum = XmlConfigure.Instance.GetAppConfigInt("TimeOutCheckNum");
                // Falls back to the whole connection range, so each tick scans every link.
                if (_TimeOutCheckNum <= 0) _TimeOutCheckNum = _MaxUserConnect;
            }
            catch { _TimeOutCheckNum = _MaxUserConnect; }
            SvLogger.Info("TimeOutCheckNum = {0}.", _TimeOutCheckNum);

            try
            {
                // Creates the listener; failure is logged and rethrown, so the caller sees the
                // exception.
                base.Create(_Port, (ushort)_MaxUserConnect);
                SvLogger.Info("Create NetWork Succ : IP = {0}, Port = {1}.", _Address, _Port);
            }
            catch (Exception ex)
            {
                SvLogger.Error("Create NetWork Fail : IP = {0}, Port = {1}, ErrMsg = {2}.", _Address, _Port, ex.Message);
                throw ex;
            }

            // Registers ClientLinkCheckTimer to run every _TimeOutCheck ms with repeat count -1;
            // the callback fires only when Update pumps SortedParamTimer.
            if (_TimeOutCheck > 0)
                SortedParamTimer.GetInstance().AddTimer(ClientLinkCheckTimer, _TimeOutCheck, -1, null);

            SvLogger.Info("BroadServer launch succ, now accept request...");
        }

		public void DestoryInstance()
		{
			// The _shutdown flag makes repeated calls harmless and also makes Update return
			// immediately afterwards.
			if (!_shutdown)
			{
				_shutdown = true;
				base.Destroy();
			}
		}

        /// <summary>
        /// Records the current time for an operation on a session, creating the per-session table
        /// on first use; no lock is taken here.
        /// </summary>
        private void AddCall(short sessionID, string calledOper)
        {
            Hashtable sidHash = (Hashtable)_callProtectList[sessionID];
            if (sidHash == null)
            {
                sidHash = new Hashtable();
                _callProtectList.Add(sessionID, sidHash);
            }
            sidHash[calledOper] = GetTime(0);
        }

        private void RemoveCall(short sessionID, string calledOper)
        {
            Hashtable sidHash = (Hashtable)_callProtectList[sessionID];
            if (sidHash != null)
                sidHash.Remove(calledOper);
        }

        /// <summary>
        /// Returns how many whole seconds remain before the operation may run again, or 0 if it is
        /// allowed. Example: recorded at T with allowInterval 5 and now T+3.4s, the limit is T+5s,
        /// so the result is (int)1.6 = 1.
        /// </summary>
        private int CheckCall(short sessionID, string calledOper, int allowInterval)
        {
            Hashtable sidHash = (Hashtable)_callProtectList[sessionID];
            if (sidHash == null) return 0;

            if (sidHash.Contains(calledOper))
            {
                DateTime newTime = HTBaseFunc.NullToDateTime(sidHash[calledOper]).AddSeconds(allowInterval);
                DateTime sysTime = GetTime(0);
                if (newTime > sysTime)
                {
                    TimeSpan ts = newTime - sysTime;
                    return (int)ts.TotalSeconds;
                }
                else return 0;
            }
            else return 0;
        }
        /// <summary>
        /// Allows at most one pending operation per session: succeeds only when nothing is stored
        /// for the session, otherwise logs the operation already held and returns false;
        /// DelStatusProtect releases it.
        /// </summary>
        private bool AddStatusProtect(short sessionID, string calledOper)
        {
            lock (_statusProtectList)
            {
                string data = HTBaseFunc.NullToStr(_statusProtectList[sessionID]);
                if (data == "")
                {
                    _statusProtectList[sessionID] = calledOper;
                    return true;
                }
                SvLogger.Debug("AddStatus Fail : SessionID = {0}, AddOper = {1}, LastOper = {2}.", sessionID, calledOper, data);
                return false;
            }
        }

        private void DelStatusProtect(short sessionID)
        {
            lock (_statusProtectList)
            {
                _statusProtectList.Remove(sessionID);
            }
        }

        #endregion

		#region ChatRequest

        /// <summary>
        /// Registers a user only once; a repeat registration for an existing userID changes
        /// nothing.
        /// </summary>
        public void OnRegister(int userID, short sessionID)
        {
            SvLogger.Debug("OnRegister : UserID = {0}, ServerID = {1}.", userID, sessionID);
            //服务器网关ip验证
            if (!_GameServerIp.Equals(GetClientIP((ushort)sessionID))) return;

            if (!_chatUserList.ContainsKey(userID))
            {//userId登录
                ChatUserInfo info = new ChatUserInfo
                {
                    UserID = userID,
                    RegisterTime = GetTime(0)
                };
                _chatUserList.Add(userID, info);
                //自动补充之前登录的channel
                for (int i = _waitChatUserList.Count - 1; i >= 0; i--)
                {
                    if (_waitChatUserList[i].UserID == userID)
                    {
                        ChannelUserInfo channelInfo = new ChannelUserInfo
                        {
                            UserName = _waitChatUserList[i].UserName,
                            JoinTime = _waitChatUserList[i].RegisterTime,
                            SessionID = _waitChatUserList[i].SessionID
                        };
                        // TryAdd keeps the first entry per channel; since the scan runs from the
                        // end, the most recently parked join for a channel wins and older ones are
                        // just removed.
                        info.ChannelUserList.TryAdd(_waitChatUserList[i].ChannelName, channelInfo);
                        SvLogger.Debug("OnJoinChannel Register : SessionID = {0}, UserID = {1}, UserName = {2}, ChannelName = {3}.", channelInfo.SessionID, userID, channelInfo.UserName, _waitChatUserList[i].ChannelName);
                        // Points each parked session at this user so later leave and close events
                        // can find it.
                        if (_sidUserIDList.ContainsKey(channelInfo.SessionID)) _sidUserIDList[channelInfo.SessionID] = userID;
                        else _sidUserIDList.Add(channelInfo.SessionID, userID);
                        _waitChatUserList.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the user and every session mapping its channel entries refer to; the links
        /// themselves stay open.
        /// </summary>
        public void OnUnregister(int userID, short sessionID)
        {
            SvLogger.Debug("OnUnregister : UserID = {0}, ServerID = {1}.", userID, sessionID);
            //服务器网关ip验证
            if (!_GameServerIp.Equals(GetClientIP((ushort)sessionID))) return;

            if (_chatUserList.ContainsKey(userID))
            {
                ChatUserInfo info = _chatUserList[userID];
                _chatUserList.Remove(userID);
                foreach (ChannelUserInfo cuInfo in info.ChannelUserList.Values)
                {//清理
                    _sidUserIDList.Remove(cuInfo.SessionID);
                }
            }
        }

        /// <summary>
        /// Joins a channel immediately for a registered user, or parks the join until OnRegister;
        /// both branches reply with JoinChannelResult code 0.
        /// </summary>
        public void OnJoinChannel(string Name, int UserId, string User, short sessionID)
        {
            if (_chatUserList.ContainsKey(UserId))
            {//userid已登录的
                ChatUserInfo info = _chatUserList[UserId];
                if (!info.ChannelUserList.ContainsKey(Name))
                {
                    ChannelUserInfo channelInfo = new ChannelUserInfo
                    {
                        UserName = User,
                        JoinTime = GetTime(0),
                        SessionID = sessionID
                    };
                    info.ChannelUserList.Add(Name, channelInfo);
                    SvLogger.Debug("OnJoinChannel : SessionID = {0}, UserID = {1}, UserName = {2}, ChannelName = {3}.", sessionID, UserId, User, Name);
                }
                else
                {
                    // A rejoin overwrites the entry, moving the channel to the new session and
                    // resetting its join time.
                    ChannelUserInfo channelInfo = info.ChannelUserList[Name];
                    channelInfo.UserName = User;
                    channelInfo.JoinTime = GetTime(0);
                    channelInfo.SessionID = sessionID;//避免玩家重连失败生成新的session
                    info.ChannelUserList[Name] = channelInfo;
                    SvLogger.Debug("OnJoinChannel Update : SessionID = {0}, UserID = {1}, UserName = {2}, ChannelName = {3}.", sessionID, UserId, User, Name);
                }
                // Maps the session to the user, replacing any user it was mapped to before.
                if (_sidUserIDList.ContainsKey(sessionID)) _sidUserIDList[sessionID] = UserId;
                else _sidUserIDList.Add(sessionID, UserId);
                SvSendMsg(sessionID, ChatProtocolServer.ChatCallback.SendCallback.JoinChannelResult(Name, 0));
            }
            else
            {
                //清理之前同sessionID的所有的等待登录记录
                for (int i = _waitChatUserList.Count - 1; i >= 0; i--)
                {
                    if (_waitChatUserList[i].SessionID == sessionID)
                    {
                        if (_waitChatUserList[i].UserID != UserId) _waitChatUserList.RemoveAt(i);
                        else
                        {
                            if (_waitChatUserList[i].ChannelName == Name) _waitChatUserList.RemoveAt(i);
                        }
                    }
                }
                //加入最新的记录
                WaitChatUserInfo info = new WaitChatUserInfo
                {
                    UserID = UserId,
                    UserName = User,
                    ChannelName = Name,
                    SessionID = sessionID,
                    RegisterTime = GetTime(0)
                };
                _waitChatUserList.Add(info);
                SvLogger.Debug("OnJoinChannel Wait : SessionID = {0}, UserID = {1}, UserName = {2}, ChannelName = {3}.", sessionID, UserId, User, Name);
                SvSendMsg(sessionID, ChatProtocolServer.ChatCallback.SendCallback.JoinChannelResult(Name, 0));
            }
        }

        /// <summary>
        /// A mapped session removes the channel from its user, otherwise only the parked join is
        /// dropped; the session-to-user mapping is left in place either way.
        /// </summary>
        public void OnLeaveChannel(string Name, short sessionID)
        {
            if (_sidUserIDList.ContainsKey(sessionID))
            {//已登录
                int userId = _sidUserIDList[sessionID];
                if (_chatUserList.ContainsKey(userId))
                {//UserID登录成功
                    ChatUserInfo info = _chatUserList[userId];
                    info.ChannelUserList.Remove(Name);
                    SvLogger.Debug("OnLeaveChannel : SessionID = {0}, UserID = {1}, ChannelName = {2}.", sessionID, userId, Name);
                }
            }
            else
            {
                //清理之前同sessionID该频道的等待登录记录
                for (int i = _waitChatUserList.Count - 1; i >= 0; i--)
                {
                    if (_waitChatUserList[i].SessionID == sessionID && _waitChatUserList[i].ChannelName == Name) _waitChatUserList.RemoveAt(i);
                }
            }
        }

        public void OnSendChat(string Name, int UserId, string Msg, short sessionID)
        {
            //服务器网关ip验证
            if (!_GameServerIp.Equals(GetClientIP((ushort)sessionID)))
            {
                SvLogger.Debug("OnSendChat Fail: UserID = {0}, ChannelName = {1}, Msg = {2},GameServerIp={3},ClientIP={4}", UserId, Name, Msg,_GameServerIp,GetClientIP((ushort)sessionID));
                return;
            }

            string userName = "";
            // Negative user ids are sent under the fixed system name and skip the membership
            // check.
            if (UserId < 0) userName = "系统";
            else
            {
                if (_chatUserList.ContainsKey(UserId))
                {//userid已登录
                    ChatUserInfo info = _chatUserList[UserId];
                    // A normal sender must be registered and joined to the channel; otherwise
                    // userName stays empty and nothing is broadcast.
                    if (info.ChannelUserList.ContainsKey(Name))
                    {
                        ChannelUserInfo channelInfo = info.ChannelUserList[Name];
                        userName = channelInfo.UserName;
                    }
                }
            }
            if (userName != "")
            {
                //广播
                foreach (ChatUserInfo info in _chatUserList.Values)
                {
                    if (info.ChannelUserList.ContainsKey(Name))
                    {
                        ChannelUserInfo channelInfo = info.ChannelUserList[Name];
                        // Entries with a negative session are skipped; OnCloseClient marks closed
                        // sessions as -1.
                        if (channelInfo.SessionID >= 0)
                            SvSendMsg(channelInfo.SessionID, ChatProtocolServer.ChatCallback.SendCallback.ChatMessage(Name, userName, Msg));
                    }
                }
                SvLogger.Debug("OnSendChat : UserID = {0}, ChannelName = {1}, Msg = {2}.", UserId, Name, Msg);
            }
        }

		#endregion

        /// <summary>
        /// Main loop step; each of the three pumps is timed and a warning is logged when one takes
        /// a second or more.
        /// </summary>
        public void Update()
        {
            if (_shutdown) return;

            try
            {
                ArrayList exList = new ArrayList();

                {
                    DateTime startTime = DateTime.Now;
                    // Exceptions from queued work are collected into exList and logged here
                    // instead of escaping the loop.
                    AsyncQueue.Instance.Schedule(exList, PrintMemoryFlux);
                    foreach (Exception ex in exList)
                        SvLogger.Fatal(ex, "AsyncQueue Schedule2 Exception: {0}", ex.Message);

                    DateTime endTime = DateTime.Now;
                    if (startTime.AddSeconds(1) <= endTime)
                        SvLogger.Warn("Update TimeOut : AsyncQueue, SpendMs = {0}, StartTime = {1}."
                            , (int)((endTime - startTime).TotalMilliseconds), startTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                }

                {
                    DateTime startTime = DateTime.Now;
                    exList.Clear();
                    // Timers, including ClientLinkCheckTimer, run here, on the thread calling
                    // Update.
                    SortedParamTimer.GetInstance().Schedule(exList, PrintMemoryFlux);
                    foreach (Exception ex in exList)
                        SvLogger.Fatal(ex, "SortedParamTimer Schedule Exception: " + ex.Message);

                    DateTime endTime = DateTime.Now;
                    if (startTime.AddSeconds(1) <= endTime)
                        SvLogger.Warn("Update TimeOut : SortedParamTimer, SpendMs = {0}, StartTime = {1}."
                            , (int)((endTime - startTime).TotalMilliseconds), startTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                }

                {
                    DateTime startTime = DateTime.Now;
                    base.Update();

                    DateTime endTime = DateTime.Now;
                    if (startTime.AddSeconds(1) <= endTime)
                        SvLogger.Warn("Update TimeOut : ComUpdate, SpendMs = {0}, StartTime = {1}."
                            , (int)((endTime - startTime).TotalMilliseconds), startTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                }

                // Traffic totals are logged every 10 minutes; the counters are never reset, so
                // they are totals since start.
                if (_lastNetPrintTime.AddMinutes(10) <= GetTime(0))
                {
                    SvLogger.Info("NetworkFlux : Send = {0}, Recv = {1}.", _SendBytes, _RecvBytes);
                    _lastNetPrintTime = GetTime(0);
                }

                if (_lastMemoryPrintTime.AddMinutes(1) <= GetTime(0))
                {
                    int MemoryUsage = (int)(Process.GetCurrentProcess().WorkingSet64 / 1024 / 1024);
                    SvLogger.Info("MemoryFlux : Usage = {0}Mb.", MemoryUsage);
                    _lastMemoryPrintTime = GetTime(0);
                }

                if (_lastMemoryCheck.AddSeconds(30) <= GetTime(0))
                {
                    // && binds tighter than ||: a collection runs if 30 s have passed since the
                    // last one and the working set is at least 1 GiB, or unconditionally after 10
                    // minutes.
                    if (_lastGcTime.AddSeconds(30) <= GetTime(0) && Process.GetCurrentProcess().WorkingSet64 >= 1024 * 1024 * 1024
                        || _lastGcTime.AddMinutes(10) <= GetTime(0))
                    {
                        GC.Collect();
                        Thread.CurrentThread.Join(0);
                        GC.Collect();
                        _lastGcTime = GetTime(0);
                    }
                    _lastMemoryCheck = GetTime(0);
                }
            }
            catch (OutOfMemoryException ex)
            {
                SvLogger.Fatal(ex, "Server Update Exception: {0}.", ex.Message);
            }
            catch (Exception ex)
            {
                SvLogger.Fatal(ex, "Server Update Exception: {0}.", ex.Message);
            }
        }

        public void PrintMemoryFlux(string place)
        {
        }

        #region INetWork 基类

        /// <summary>
        /// 有socket accept
        /// </summary>
        public override void OnAccept(ushort id)
        {
            uint ip = 0;
            ushort port = 0;
            int TotalLink = 0;

            // The address is read and stored under the same lock so TotalLink counts this new
            // link.
            lock (_clientIPs)
            {
                base.GetRemoteAddress(id, ref ip, ref port);
                _clientIPs.Add(id, ip);
                TotalLink = _clientIPs.Count;
            }
            lock (_clientActives)
            {
                // Seeds the activity time so a link that never sends anything is still seen by the
                // timeout scan.
                _clientActives.Add(id, GetTime(0));
            }

            uint showIP = ReverseIP(ip);
            SvLogger.Info("OnAccept ID = {0}, IP = {1}, TotalLink = {2}.", id, new IPAddress(showIP).ToString(), TotalLink);
        }

        /// <summary>
        /// 有socket Close
        /// </summary>
        public override void OnClose(ushort id)
        {
            string ip = GetClientIP(id);
            int TotalLink = 0;
            // Ids unknown to _clientIPs are ignored, so a second close of the same id does
            // nothing.
            if (ip != "")
            {
                OnCloseClient(id);
                // Read after OnCloseClient, so the count no longer includes this link.
                TotalLink = _clientIPs.Count;
                SvLogger.Info("OnClose ID = {0}, IP = {1}, TotalLink = {2}.", id, ip, TotalLink);
            }
        }

        /// <summary>
        /// Forgets the link, then unbinds the session from its user's channels, or, if it was never
        /// bound, drops its parked joins.
        /// </summary>
        private void OnCloseClient(ushort id)
        {
            //关闭链接
            lock (_clientIPs)
            {
                _clientIPs.Remove(id);
            }
            lock (_clientActives)
            {
                _clientActives.Remove(id);
            }
            //重置channel链接状态
            if (_sidUserIDList.ContainsKey((short)id))
            {
                int userID = _sidUserIDList[(short)id];
                _sidUserIDList.Remove((short)id);

                if (_chatUserList.ContainsKey(userID))
                {
                    ChatUserInfo uInfo = _chatUserList[userID];
                    List<string> removeNames = new List<string>();
                    foreach (KeyValuePair<string, ChannelUserInfo> kvp in uInfo.ChannelUserList)
                    {
                        // Marks entries first and removes them afterwards, because a Dictionary
                        // cannot be modified while being enumerated.
                        if (kvp.Value.SessionID == (short)id)
                        {
                            kvp.Value.SessionID = -1;
                            removeNames.Add(kvp.Key);
                        }
                    }
                    string cns = "";
                    foreach (string name in removeNames)
                    {
                        if (cns != "") cns += ",";
                        cns += name;
                        uInfo.ChannelUserList.Remove(name);
                    }
                    SvLogger.Info("ChannelUser Clean : UserID = {0}, Channels = {1}.", userID, cns);
                }
            }
            else
            {
                //清理之前同sessionID的所有的等待登录记录
                for (int i = _waitChatUserList.Count - 1; i >= 0; i--)
                {
                    if (_waitChatUserList[i].SessionID == (short)id) _waitChatUserList.RemoveAt(i);
                }
            }
        }

        public override void OnConnect(ushort id, ref byte Act)
        {
            //默认情况不作操作，如果需要特殊操作，可以在Act赋值返回
        }

        public override void OnConnectFailed(ref byte Act)
        {
            //默认情况不作操作，如果需要特殊操作，可以在Act赋值返回
        }

        /// <summary>
        /// 有socket data
        /// </summary>
        public override unsafe void OnRecv(ushort id, ref byte data, int len)
        {
            // Data from links not in _clientIPs is discarded.
            var ip = GetClientIP(id);
            if (ip == "") return;

            byte[] Msg = new byte[len];
            try
            {
                // Pins the first byte of the native buffer so Marshal.Copy can copy len bytes from
                // it into the managed array.
                fixed (byte* p = &data)
                {
                    System.Runtime.InteropServices.Marshal.Copy(new IntPtr(p), Msg, 0, len);
                }
            }
            catch (OutOfMemoryException ex)
            {
                SvLogger.Fatal(ex, "Parse Message Error, ID = {0}, ErrMsg = {1}.", id, ex.Message);
                return;
            }
            catch (Exception ex)
            {
                SvLogger.Fatal(ex, "Parse Message Error, ID = {0}, ErrMsg = {1}.", id, ex.Message);
                return;
            }

            _RecvBytes += Msg.Length;
            lock (_clientActives)
            {
                // Refreshes the activity time used by the timeout scan on every packet, whether or
                // not it parses.
                _clientActives[id] = GetTime(0);
            }

            try
            {
                PrintMemoryFlux("BeforeOnRecv");

                // Parse decodes the request and calls the matching On* handler on this object with
                // the link id as the session.
                bool result = ReceiveRequest.Parse(this, Msg, (short)id);
                if (!result) SvLogger.Info("Parse Message Fail, ID = {0}.", id);

                PrintMemoryFlux("AfterOnRecv");
            }
            catch (OutOfMemoryException ex)
            {
                SvLogger.Fatal(ex, "Parse Message Error, ID = {0}, ErrMsg = {1}.", id, ex.Message);
            }
            catch (Exception ex)
            {
                SvLogger.Fatal(ex, "Parse Message Error, ID = {0}, ErrMsg = {1}.", id, ex.Message);

                // Dumps the raw packet as comma-separated decimal bytes to help diagnose the
                // failure.
                string MsgStr = "";
                for (int i = 0; i < Msg.Length; i++)
                {
                    MsgStr += "," + Msg[i].ToString();
                }
                if (MsgStr != "") MsgStr = MsgStr.Substring(1);

                SvLogger.Info("Message Data = {0}.", MsgStr);
            }
        }


        /// <summary>
        /// Sends only to links still in _clientIPs, holding that lock through the send so a
        /// concurrent close cannot remove the id mid-send.
        /// </summary>
        public void SvSendMsg(ushort id, byte[] Msg)
        {
            int BlockNum;
            lock (_clientIPs)
            {
                if (_clientIPs.Contains(id))
                {
                    BlockNum = base.SendMsg(id, Msg);
                    _SendBytes += Msg.Length;
                    // BlockNum comes from base.SendMsg; above 1024 the link is closed, above 512
                    // only a warning is logged.
                    if (BlockNum > 1024)
                    {//这里offset加大，防止发送广播的时候被误伤
                        SvLogger.Info("Warning[ID = {0}]: Net Blocking ... {1}, and close it."
                            , id
                            , BlockNum);
                        base.CloseLink(id, "NetBlocking");
                    }
                    else if (BlockNum > 512)
                    {
                        SvLogger.Info("Warning[ID = {0}]: Net Blocking ... {1}"
                            , id
                            , BlockNum);
                    }
                }
            }
        }

        /// <summary>
        /// Casts the session id to ushort, so a negative value wraps, e.g. -1 becomes 65535, and is
        /// sent only if that id is in _clientIPs.
        /// </summary>
        public void SvSendMsg(short id, byte[] Msg)
        {
            SvSendMsg((ushort)id, Msg);
        }

        #endregion
    }
}
