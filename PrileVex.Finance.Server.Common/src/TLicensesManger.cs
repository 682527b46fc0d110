/*
 * Holds the server's license state. This covers a main company license checked through
 * TAuthorizationVerify, a count of logins charged against that license's user limit, and a table
 * of further registered companies, each with its own limit and live count. One of the
 * Set*LicenseInfo methods fills the main name, version and limit first. SetMCompanyLicenseInfo,
 * AddRegCompany and AddRegCompanys fill the registered-company table. The CheckUserLoginCount
 * overloads and RemoveUserLoginCount then move the counts as users log in, switch company or
 * leave. Registered company ids are kept both in _alLowRegCompanyID and as keys of
 * _RegisterCompanyLoginList, and the add and remove paths update both.
 */
using System;
using System.Data;
using System.Collections;

using PrileVex.Finance.Common;

namespace PrileVex.Finance.Server.Common
{
    public class TLicensesManger
    {
        private static TLicensesManger _LicensesManger;
        private string _LicenseType = "1";
        private bool _ISHaveYSModule = false;
        /// <summary>
        /// Creates the shared instance on the first call, without synchronization.
        /// </summary>
        public static TLicensesManger GetInstance()
        {
            if (_LicensesManger == null)
            {
                _LicensesManger = new TLicensesManger();
            }
            return _LicensesManger;
        }

        // 授权类型 1:用户数授权 2:公云用户数授权
        public string LicenseType 
        { 
            get
            {
                return _LicenseType;
            }
            set
            {
                _LicenseType = value;
            }
        } 

        //是否拥有源生产计划模块
        public bool ISHaveYSModule 
        { 
            get
            {
                return _ISHaveYSModule;
            }
        }

        /// <summary>
        /// 当前用户登录总数
        /// </summary>
        public int CurrenUserCount
        {
            get { return m_CurrentUserCount; }
            set { m_CurrentUserCount = value; }
        }
        /// <summary>
        /// Logins charged to the main license. CheckUserLoginCount(ref ...) and
        /// RemoveUserLoginCount raise and lower it, and never take it below 0.
        /// </summary>
        private int m_CurrentUserCount = 0;

        string m_companyName = "";
        string m_licenseCode = "";
        /// <summary>
        /// 授权
        /// </summary>
        LicenseVersion m_sysVer = 0;

        /// <summary>
        /// User limit of the main license, taken from the verifier or set to a fixed value by
        /// SetERPCompanyLicenseInfo.
        /// </summary>
        int m_userNumber = 0;
        /// <summary>
        /// 验证反授权码
        /// </summary>
        private bool SetCompanyLicenseInfo(string CoName, string SN, int SoftID, out string ErrMsg)
        {
            // A module code of 3 returned by the verifier marks the YS module.
            int ProductModule = 1;
            // Success is judged below by whether the version came back as 0, not by this call's
            // return value.
            TAuthorizationVerify.VerifyLicenseCode(CoName, SN, SoftID, out m_sysVer, out m_userNumber, out ProductModule, out ErrMsg);
            m_licenseCode = SN;//授权码
            _ISHaveYSModule = (ProductModule == 3);

            // For a version of 0, the company name becomes the demo text, while m_userNumber keeps
            // whatever the verifier wrote.
            if (m_sysVer == 0)
            {
                //非法授权码
                m_companyName = "演示版试用单位";
                return false;
            }

            m_companyName = CoName;
            return true;
        }

        /// <summary>
        /// 获取反授权信息
        /// </summary>
        public void GetLicenseInfo(SubSysModule subSysModule, out string CoName, out LicenseVersion lv, out bool HaveYSModule, out string sLicenseType)
        {
            // Returns values cached by the last Set call; nothing is verified here.
            CoName = m_companyName;
            lv = m_sysVer;
            HaveYSModule = this.ISHaveYSModule;
            sLicenseType = _LicenseType;
        }

        /// <summary>
        /// set company software licence info
        /// </summary>
        public bool SetCompanyLicenseInfo(string CoName, string SN, out string ErrMsg, out int UserNumber)
        {
            // UserNumber stays 1 unless verification succeeds.
            UserNumber = 1;
            if (SetCompanyLicenseInfo(CoName, SN, (int)SubSysModule.Finance, out ErrMsg))
            {
                UserNumber = m_userNumber;
                return true;
            }
            return false;
        }

        /// <summary>
        /// set company software licence info
        /// </summary>
        public bool SetERPCompanyLicenseInfo(string CoName, string SN, out string ErrMsg, out int UserNumber)
        {
            // 授权1万用户
            m_userNumber = 10000;

            // Stored without calling the verifier, with the finance version and the fixed limit
            // set above.
            m_companyName = CoName;
            m_licenseCode = SN;//授权码
            m_sysVer = LicenseVersion.Finance;

            ErrMsg = "";
            UserNumber = m_userNumber;
            return true;
        }

        /// <summary>
        /// Checks a registered company's code against the General subsystem. Only the user limit
        /// and module code are passed back, and the result is the verifier's own return value.
        /// </summary>
        private bool VerifyMCompanyLicenseInfo(string CoName, string SN, out int iUserNumber, out int iModule, out string ErrMsg)
        {
            LicenseVersion sysVer = 0;
            iModule = 1;
            return TAuthorizationVerify.VerifyLicenseCode(CoName, SN, (int)SubSysModule.General, out sysVer, out iUserNumber, out iModule, out ErrMsg);
        }

        /// <summary>
        /// set mulit company software licence info
        /// </summary>
        public bool SetMCompanyLicenseInfo(string CoName, string SN, out string ErrMsg, out int UserNumber)
        {
            UserNumber = 1;
            if (!SetCompanyLicenseInfo(CoName, SN, (int)SubSysModule.General, out ErrMsg))
            {
                return false;
            }
            DataSet ds = new DataSet();
            // Loads active (stop flag null or 0) companies at level 0. If the query fails, the
            // main license still counts as set and true is returned, but UserNumber is left at 1.
            if (!AuthTest.GetRegCompanyData(" isNull(FStopFlag,0)=0 and FLevel=0 ", out ds, out ErrMsg))
            {
                return true;
            }
            int iModule = 1;
            string CompanyName = "";
            string AccreditCode = "";
            int MaxUserNumber = 0;
            RegisterCompanyLoginInfo RCLInfo;
            // For each row, a company that passes verification and is not yet listed is added to
            // both collections. Rows that fail verification are skipped, and ErrMsg keeps the last
            // verifier message.
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                iModule = 1;
                CompanyName = dr["FName"].ToString().Trim();
                AccreditCode = dr["FAccreditCode"].ToString().Trim();
                MaxUserNumber = 0;
                if (VerifyMCompanyLicenseInfo(CompanyName, AccreditCode, out MaxUserNumber, out iModule, out ErrMsg))
                {
                    if (_alLowRegCompanyID.IndexOf(dr["FDepartID"].ToString()) < 0)
                    {
                        _alLowRegCompanyID.Add(dr["FDepartID"].ToString());
                        RCLInfo = new RegisterCompanyLoginInfo();
                        RCLInfo.FMaxUserNum = MaxUserNumber;
                        RCLInfo.FCompanyName = CompanyName;
                        RCLInfo.FIsHaveYSModule = (iModule == 3);
                        _RegisterCompanyLoginList.Add(dr["FDepartID"].ToString(), RCLInfo);
                    }
                }
            }
            UserNumber = m_userNumber;
            return true;
        }

        /// <summary>
        /// Joins the listed ids with commas, for example "3,7", or returns an empty string when
        /// none are listed.
        /// </summary>
        public string GetHasLienceRegCompanyID()
        {
            string sCompanyID = "";
            lock (_alLowRegCompanyID)
            {
                for (int i = 0; i < _alLowRegCompanyID.Count; i++)
                {
                    sCompanyID += (sCompanyID == "" ? "" : ",") + _alLowRegCompanyID[i].ToString();
                }
            }
            return sCompanyID;
        }

        public void AddRegCompany(string sCompanyID, string CoName, string SN)
        {
            int MaxUserNumber;
            string ErrMsg;
            int iModule;
            RegisterCompanyLoginInfo RCLInfo;
            lock (_alLowRegCompanyID)
            {
                // Only a new id that passes verification is added; a failed one leaves no entry.
                if (_alLowRegCompanyID.IndexOf(sCompanyID) < 0)
                {
                    MaxUserNumber = 0;
                    ErrMsg = "";
                    iModule = 1;
                    if (VerifyMCompanyLicenseInfo(CoName, SN, out MaxUserNumber, out iModule, out ErrMsg))
                    {
                        _alLowRegCompanyID.Add(sCompanyID);
                        RCLInfo = new RegisterCompanyLoginInfo();
                        RCLInfo.FMaxUserNum = MaxUserNumber;
                        RCLInfo.FCompanyName = CoName;
                        RCLInfo.FIsHaveYSModule = (iModule == 3);
                        _RegisterCompanyLoginList.Add(sCompanyID, RCLInfo);
                    }
                }
            }
        }

        public void RemoveRegCompany(string sCompanyID)
        {
            lock (_alLowRegCompanyID)
            {
                // The company's live login count is dropped together with its entry.
                if (_alLowRegCompanyID.IndexOf(sCompanyID) >= 0)
                {
                    _alLowRegCompanyID.Remove(sCompanyID);
                }
                if (_RegisterCompanyLoginList.IndexOfKey(sCompanyID) >= 0)
                {
                    _RegisterCompanyLoginList.Remove(sCompanyID);
                }
            }
        }

        public void AddRegCompanys(string sCompanyIDS)
        {
            DataSet ds = new DataSet();
            string safeIDs = "";
            if (sCompanyIDS != null)
            {
                // Each comma-separated piece is kept only if it parses as an int, and it is
                // rewritten from the parsed value, so the filter holds only integers and commas.
                // Example: " 5, x,07" becomes "5,7".
                foreach (string sID in sCompanyIDS.Split(','))
                {
                    int iID;
                    if (int.TryParse(sID.Trim(), out iID))
                    {
                        safeIDs += (safeIDs == "" ? "" : ",") + iID.ToString();
                    }
                }
            }
            // With no valid id, no query is run.
            if (safeIDs == "")
            {
                return;
            }
            string wherestr = " FDepartID in ( " + safeIDs + ")";
            string sMessage = "";
            if (!AuthTest.GetRegCompanyData(wherestr, out ds, out sMessage))
            {
                return;
            }

            string CompanyName;
            string AccreditCode;
            int MaxUserNumber;
            int iModule;
            RegisterCompanyLoginInfo RCLInfo;
            lock (_alLowRegCompanyID)
            {
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    CompanyName = dr["FName"].ToString().Trim();
                    AccreditCode = dr["FAccreditCode"].ToString().Trim();
                    MaxUserNumber = 0;
                    iModule = 1;
                    // An id already listed short-circuits the condition, so it is not verified
                    // again.
                    if (_alLowRegCompanyID.IndexOf(dr["FDepartID"].ToString()) < 0 && VerifyMCompanyLicenseInfo(CompanyName, AccreditCode, out MaxUserNumber, out iModule, out sMessage))
                    {
                        _alLowRegCompanyID.Add(dr["FDepartID"].ToString());
                        RCLInfo = new RegisterCompanyLoginInfo();
                        RCLInfo.FMaxUserNum = MaxUserNumber;
                        RCLInfo.FCompanyName = CompanyName;
                        RCLInfo.FIsHaveYSModule = (iModule == 3);
                        _RegisterCompanyLoginList.Add(dr["FDepartID"].ToString(), RCLInfo);
                    }
                }
            }
        }

        public bool CheckUserLoginCount()
        {
            // Type "2" never reports the main license as full.
            if (LicenseType == "2")
            {
                return false;
            }
            // Returns true when the main license is full, for example 10 logins against a limit of
            // 10.
            if (m_CurrentUserCount >= m_userNumber)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves one session from company iCurCompanyID to iRegCompanyID. The same id returns true
        /// with no count change.
        /// </summary>
        public bool CheckUserLoginCount(ref int iCurCompanyID, ref string sCurCompanyName, int iRegCompanyID, out bool bHaveYSModule)
        {
            bHaveYSModule = false;
            if (iCurCompanyID == iRegCompanyID)
            {
                bHaveYSModule = _ISHaveYSModule;
                return true;
            }
            int iLastCompanyID = iCurCompanyID;
            // iCurCompanyID is updated before the limit check, so it already holds iRegCompanyID
            // when false is returned.
            iCurCompanyID = iRegCompanyID;
            int index = _RegisterCompanyLoginList.IndexOfKey(iRegCompanyID.ToString());
            // A listed company is charged to its own counter; any other id is charged to the main
            // license.
            if (index >= 0)
            {
                RegisterCompanyLoginInfo RCLInfo = (RegisterCompanyLoginInfo)_RegisterCompanyLoginList.GetByIndex(index);
                if (RCLInfo.FCurUserNum >= RCLInfo.FMaxUserNum)
                {
                    return false;
                }
                RCLInfo.FCurUserNum++;
                sCurCompanyName = RCLInfo.FCompanyName;
                bHaveYSModule = RCLInfo.FIsHaveYSModule;
            }
            else
            {
                if (m_CurrentUserCount >= m_userNumber)
                {
                    return false;
                }
                m_CurrentUserCount++;
                sCurCompanyName = m_companyName;
                bHaveYSModule = _ISHaveYSModule;
            }
            // -1 means no previous company, so nothing is released. Example: moving from listed
            // company 4 (count 2) to unlisted company 9 with the main license at 5 of 10 leaves
            // main at 6 and company 4 at 1.
            if (iLastCompanyID != -1)
            {
                index = _RegisterCompanyLoginList.IndexOfKey(iLastCompanyID.ToString());
                if (index >= 0)
                {
                    RegisterCompanyLoginInfo RCLInfo = (RegisterCompanyLoginInfo)_RegisterCompanyLoginList.GetByIndex(index);
                    if (RCLInfo.FCurUserNum > 0)
                    {
                        RCLInfo.FCurUserNum--;
                    }
                }
                else
                {
                    if (m_CurrentUserCount > 0)
                    {
                        m_CurrentUserCount--;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Releases one login from the listed company's counter, or from the main counter when the
        /// id is not listed.
        /// </summary>
        public void RemoveUserLoginCount(int iRegCompanyID)
        {
            int index = _RegisterCompanyLoginList.IndexOfKey(iRegCompanyID.ToString());
            if (index >= 0)
            {
                RegisterCompanyLoginInfo RCLInfo = (RegisterCompanyLoginInfo)_RegisterCompanyLoginList.GetByIndex(index);
                RCLInfo.FCurUserNum--;
            }
            else
            {
                if (m_CurrentUserCount > 0)
                {
                    m_CurrentUserCount--;
                }
            }
        }

        /// <summary>
        /// Keyed by company id string and sorted as strings, so "10" sorts before "9". Values are
        /// RegisterCompanyLoginInfo objects reached through IndexOfKey and GetByIndex.
        /// </summary>
        private SortedList _RegisterCompanyLoginList = new SortedList();
        /// <summary>
        /// The same ids as a list, used for duplicate checks and as the lock object for the
        /// registration methods.
        /// </summary>
        private ArrayList _alLowRegCompanyID = new ArrayList();

        /// <summary>
        /// Limit, live login count, YS module flag and name for one registered company; callers
        /// change the fields directly.
        /// </summary>
        public class RegisterCompanyLoginInfo
        {
            public int FMaxUserNum = 0;
            public int FCurUserNum = 0;
            public bool FIsHaveYSModule = false;
            public string FCompanyName = "";
        }
    }
}
