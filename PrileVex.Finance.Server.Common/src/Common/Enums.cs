namespace PrileVex.Finance.Common
{
    /// <summary>
    /// 子系统模块，转换为整数后作为授权校验的软件ID
    /// </summary>
    public enum SubSysModule
    {
        Finance,
        General
    }

    /// <summary>
    /// 授权版本，0表示没有有效授权
    /// </summary>
    public enum LicenseVersion
    {
        Finance = 1
    }

    /// <summary>
    /// 锁类型，按数值转换为DataEnum
    /// </summary>
    public enum LockType
    {
        Form = 2,       //报表格式
        ColFile = 1,    //单位
        View = 12,      //显示区域内的数据
        borReading = 7  //取数后的报表数据
    }

    /// <summary>
    /// 功能锁的功能类型
    /// </summary>
    public enum FunctionEnum
    {
    }

    /// <summary>
    /// 日志记录的完成状态
    /// </summary>
    public enum LogHandleState
    {
        Fail = 0,
        Success = 1
    }
}
