namespace PrileVex.Finance.Server.Common
{
    /// <summary>
    /// 数据缓存对象类型
    /// </summary>
    public enum DataEnum
    {
        /// <summary>
        /// Values identify cached data kinds; keep existing numbers unchanged.
        /// </summary>
        DepartInfo = 1,             //财务人员档案
        ReportFormat = 2,           //报表格式
        CombItem = 3,               //合并报表系统的分录
        CombRecord = 4,             //合并报表系统的记录头
        EnumType = 5,               //报表系统的枚举类型
        GetdateAuditOperSetting = 6,//虚拟岗位设置
        ReportData = 7,             //取数后的结果集(报表中的数据)
        SysParams = 8,              //系统设置
        RepClass = 9,               //报表分类
        FormatCorr = 10,            //转换方案
        AuditFormula = 11,          //审核公式
        AllReportData = 12,         //显示区域内取数后的数据
        System_User = 13,           //操作员
        System_AccountBook = 14,     //账套
        TaskManage = 15,            //排程任务
        DeptClass = 16,             //部门类型
    }
}
