using CAT;
using CAT.VNA;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace CALRAZO
{
    /// <summary>
    /// 触发模式
    /// 触发模式为Continuous时，扫频采样会自动的定时更新矢网数据
    /// 固定触发为持续扫频
    /// 单次触发为非持续扫频
    /// </summary>
    public enum TriggerMode
    {
        /// <summary>
        /// 持续触发，仅当矢网状态选定为单次扫描时有效，扫频将在同一通道上持续进行
        /// </summary>
        Continuous,

        /// <summary>
        /// 单次触发，仅当矢网状态选定为单次扫描时有效，扫频执行完毕则刷新完数据后停止
        /// </summary>
        Single
    }

    /// <summary>
    /// 测量调度
    /// </summary>
    public interface IMeasureScheduler
    {
        /// <summary>
        /// 持有的矢网设备
        /// </summary>
        IVna Vna { get; }


        /// <summary>
        /// 当前扫频时的触发状态
        /// </summary>
        TriggerMode TriggerMode { get; }

        /// <summary>
        /// 是否启用自动刷新
        /// </summary>
        bool AutoRefresh { get; set; }

        /// <summary>
        /// 是否使用振幅表
        /// </summary>
        bool NoiseAmp { get; set; }

        /// <summary>
        /// 是否使用平滑表
        /// </summary>
        bool SmoothAmp { get; set; }

        /// <summary>
        /// GUI线程调度器
        /// </summary>
        Dispatcher Dispatcher { get; }

        /// <summary>
        /// 当前通道标识
        /// </summary>
        string Channel { get; }

        /// <summary>
        /// 作业线上矢网支持的校准文件名
        /// </summary>
        string[] Calkits { get; }

        /// <summary>
        /// 读写锁，当前扫频完毕计算完毕将触发一个写入事件，外部应获取读取锁定以安全的获取计算结果
        /// </summary>
        event EventHandler NewDataAvailable;

        /// <summary>
        /// 初始化矢网接口
        /// </summary>
        /// <returns>操作结果</returns>
        bool Init();


        /// <summary>
        /// Stops sweeping and releases the analyzer.
        /// </summary>
        void Term();

        /// <summary>
        /// 设置当前扫频时的触发状态
        /// </summary>
        /// <param name="mode">扫频触发状态</param>
        void SetTriggerMode(TriggerMode mode);

        /// <summary>
        /// 异步设置当前扫频时的触发状态
        /// </summary>
        /// <param name="mode">扫频触发状态</param>
        /// <returns>异步操作任务句柄</returns>
        Task SetTriggerModeAsync(TriggerMode mode);

        /// <summary>
        /// 将矢网指向作业线的标准件路径
        /// </summary>
        void SetStand(bool isinit = false);

        /// <summary>
        /// 执行一次标准扫频
        /// 注：扫描结果将保存在source和stand成员矩阵中，并自动触发DataUpdated事件
        /// 触发条件：1.外部调用此方法 2.AutoRefresh为true
        /// </summary>
        /// <returns>扫频是否成功</returns>
        bool Trigger();

        /// <summary>
        /// 异步执行一次标准扫频
        /// </summary>
        /// <returns>异步操作任务句柄</returns>
        Task<bool> TriggerAsync();

        /// <summary>
        /// 重新计算一组螺钉
        /// </summary>
        /// <param name="screws">所指定螺钉的位置</param>
        /// <returns>重新计算的结果</returns>
        bool Recal(List<bool> screws = null);

        /// <summary>
        /// 异步重新计算一组螺钉
        /// </summary>
        /// <param name="screws">所指定螺钉的位置</param>
        /// <returns>异步操作任务句柄，其结果是重新计算的结果</returns>
        Task<bool> RecalAsync(List<bool> screws = null);

        /// <summary>
        /// 设置矢网的光路状态
        /// </summary>
        /// <param name="channel">通道标识，仅起到调用Cat_VNASetStateXBytes接口传参的作用</param>
        /// <returns>操作后主机是否创建并使用此状态</returns>
        bool SetVnaState(string channel);

        /// <summary>
        /// 异步设置矢网的光路状态
        /// </summary>
        /// <param name="channel">通道标识，仅起到调用Cat_VNASetStateXBytes接口传参的作用</param>
        /// <returns>操作后主机是否创建并使用此状态的异步操作任务</returns>
        Task<bool> SetVnaStateAsync(string channel);

        /// <summary>
        /// 从矢网端更新线上的文件
        /// </summary>
        /// <returns>操作是否成功</returns>
        bool UpdateCalkitList();

        /// <summary>
        /// 异步从矢网端更新线上的文件
        /// </summary>
        /// <returns>操作是否成功任务</returns>
        Task<bool> UpdateCalkitListAsync();

        /// <summary>
        /// 设置矢网的校准文件
        /// </summary>
        /// <param name="channel">配置通道标识</param>
        /// <param name="calkit">校准文件名</param>
        /// <returns>操作是否成功</returns>
        bool SelectCalkit(string channel, string calkit);

        /// <summary>
        /// 异步设置矢网的校准文件
        /// </summary>
        /// <param name="channel">配置通道标识</param>
        /// <param name="calkit">校准文件名</param>
        /// <returns>操作是否成功的异步任务</returns>
        Task<bool> SelectCalkitAsync(string channel, string calkit);


        /// <summary>
        /// 非同源校准
        /// </summary>
        bool MecRTCalibrate(string channel, string str);

        /// <summary>
        /// Async form of MecRTCalibrate.
        /// </summary>
        Task<bool> MecRTCalibrateAsync(string channel, string str);

        /// <summary>
        /// Calibration for the given channel, using the given argument string.
        /// </summary>
        bool MecCalibrate(string channel, string str);

        /// <summary>
        /// Async form of MecCalibrate.
        /// </summary>
        Task<bool> MecCalibrateAsync(string channel, string str);

        /// <summary>
        /// 同源校准
        /// </summary>
        /// <returns></returns>
        bool ECalibrate(string channel,string arg);

        /// <summary>
        /// Async form of ECalibrate.
        /// </summary>
        Task<bool> ECalibrateAsync(string channel, string arg);
    }
}
