namespace PrileVex.Finance.Server.Common
{
    public enum ModuleEnum
    {
        Finance = 1, //财务管理系统
        Statement = 2,//报表系统
        /// <summary>
        /// Listed only for lock sub-item checks; it needs no licence.
        /// </summary>
        Pay = 3,//无需授权模块，定义用于lockchecksubitem使用
        Asset = 4,//资产系统
        System = 5 //系统管理
    }
}
