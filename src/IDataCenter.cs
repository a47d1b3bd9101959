using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace CALRAZO
{
    /// <summary>
    /// Identifies which periodic loop a frame interval applies to.
    /// </summary>
    public enum SchedulerType
    {
        /// <summary>
        /// 矢网扫描任务
        /// </summary>
        Vna = 0x00,

        /// <summary>
        /// 计算任务
        /// </summary>
        Cal = 0x01,

        /// <summary>
        /// 反向计算任务
        /// </summary>
        ReCal = 0x02,
    }

    /// <summary>
    /// Holds the live measurement values and the final result, which are shared with clients.
    /// </summary>
    public interface IDataCenter
    {
        /// <summary>
        /// 是否正在活动
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// 当前实时数据：parameter:value
        /// </summary>
        ConcurrentDictionary<string, double> Data { get; }

        /// <summary>
        /// 获取当前产品的最终测试结果
        /// </summary>
        TestResultEnum TestResult { get; }

        /// <summary>
        /// 计算数据更新时间间隔
        /// </summary>
        double CalFps { get; } //ms

        /// <summary>
        /// VNA数据更新时间间隔
        /// </summary>
        double VnaFps { get; } //ms

        /// <summary>
        /// 最近一次重新计算所用的时间
        /// </summary>
        double ReCalCost { get; }

        /// <summary>
        /// 开启数据中心
        /// </summary>
        /// <returns></returns>
        bool Init();

        /// <summary>
        /// 关闭数据中心
        /// </summary>
        void Term();

        /// <summary>
        /// 计数实时数据
        /// </summary>
        /// <returns></returns>
        Dictionary<string, double> GetAllData();

        /// <summary>
        /// 设置最终测试结果
        /// </summary>
        /// <param name="result">测试结果</param>
        void SetTestResult(TestResultEnum result);

        /// <summary>
        /// 异步设置最终测试结果
        /// </summary>
        /// <param name="result">测试结果</param>
        /// <returns>异步操作任务</returns>
        Task SetTestResultAsync(TestResultEnum result);

        /// <summary>
        /// 设置帧时间间隔
        /// </summary>
        /// <param name="time">时间间隔</param>
        /// <param name="type">调度器类型</param>
        void SetFps(double time, SchedulerType type);

        /// <summary>
        /// 异步设置帧时间间隔
        /// </summary>
        /// <param name="time">时间间隔</param>
        /// <param name="type">调度器类型</param>
        /// <returns></returns>
        Task SetFpsAsync(double time, SchedulerType type);
    }
}
