/*
 * Reads menu rows from T_Menu in FMenuID order, either for a whole application task or filtered by
 * the user's current function permissions in one unit.
 */
using System.Data;

namespace PrileVex.Finance.Server
{
    /// <summary>
    /// 系统菜单(T_Menu)
    /// </summary>
    public static class BasicInfo
    {
        /// <summary>
        /// 应用在该模块任务下的全部菜单
        /// </summary>
        public static DataSet CreateMenuDataSet(string appName, int ModuleTaskID)
        {
            return DBHelper.Query("SELECT * FROM T_Menu WHERE FAppName = @p0 AND FModuleTaskID = @p1 ORDER BY FMenuID", appName, ModuleTaskID);
        }

        /// <summary>
        /// 用户在该单位可用的菜单：不需权限(FPerID为空或0)的，或用户现有该功能权限的；
        /// bERP时RegCompanyIDOrDWDM是单位代码(FDWDM)，否则是注册单位ID
        /// </summary>
        public static DataSet GetMenuDataSet(string RegCompanyIDOrDWDM, string appName, int iUserID, bool bERP)
        {
            // When bERP is true, the unit code is mapped through T_RegCompany to FDepartID as
            // text; an unknown code makes the subquery NULL, so only menus with no FPerID remain.
            // Dates are tested against the database clock, now().
            return DBHelper.Query("SELECT m.* FROM T_Menu m WHERE m.FAppName = @p0 AND (coalesce(m.FPerID, 0) = 0 OR EXISTS (" +
                "SELECT 1 FROM T_FuncPermission f WHERE f.FPerID = m.FPerID AND f.FUserID = @p1 AND f.FRegCompanyID = " +
                "CASE WHEN @p2 THEN (SELECT c.FDepartID::text FROM T_RegCompany c WHERE c.FDWDM = @p3) ELSE @p3 END" +
                " AND coalesce(f.FBeginDate, now()) <= now() AND coalesce(f.FEndDate, now()) >= now())) ORDER BY m.FMenuID",
                appName, iUserID, bERP, RegCompanyIDOrDWDM);
        }
    }
}
