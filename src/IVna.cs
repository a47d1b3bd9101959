using CAT.VNA;
using ChahoFW;
using ChahoFW.Device;
using System;
using System.Threading;

namespace CALRAZO
{
    /// <summary>
    /// 分析仪状态类
    /// </summary>
    public enum ReCalType
    {
        /// <summary>
        /// 常规处理，推拉数据
        /// </summary>
        Normal = 0x00,

        /// <summary>
        /// 任意继续，推拉数据+test8Pts(VCH)
        /// </summary>
        AnyReCal = 0x01
    }

    /// <summary>
    /// Analyzer device contract. Channel numbers are integers here, where the scheduler uses string
    /// channel identifiers.
    /// </summary>
    public interface IVna
    {
        /// <summary>
        /// 连接字符串
        /// </summary>
        string ConnectString { get; set; }

        /// <summary>
        /// 超时值
        /// </summary>
        TimeSpan Timeout { get; set; }

        /// <summary>
        /// 指示设备连接是否成功
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// 指示状态是否已经加载
        /// </summary>
        bool IsLoaded { get; }

        /// <summary>
        /// 指示矢网是否支持校准
        /// </summary>
        bool CalEnable { get; }

        /// <summary>
        /// 扫描结果
        /// </summary>
        TraceCollection TraceCollection { get; }

        /// <summary>
        /// Channel state currently applied on the analyzer.
        /// </summary>
        VnaChannel State { get; }

        /// <summary>
        /// 矢网机型的横坐标
        /// </summary>
        double[] AxisX { get; }

        /// <summary>
        /// 初始化矢网组
        /// </summary>
        void Init();

        /// <summary>
        /// 关闭矢网组
        /// </summary>
        void Term();

        /// <summary>
        /// 矢网设备重连
        /// </summary>
        /// <returns></returns>
        bool Reconnect();

        /// <summary>
        /// 断连矢网
        /// </summary>
        void Disconnect();

        /// <summary>
        /// 更矢网获取数据
        /// </summary>
        /// <returns></returns>
        bool UpdateData(int channelid = 1);

        /// <summary>
        /// 矢网状态的更新，仅更新当前模型配置的数据
        /// </summary>
        /// <returns>操作结果</returns>
        bool UpdateState(int channelid = 1);

        /// <summary>
        /// Writes the given channel configuration to analyzer channel chID.
        /// </summary>
        bool SetVnaState(int chID, CatVnaChannel vnaChannel);

        /// <summary>
        /// 更新校准偏执
        /// </summary>
        /// <returns></returns>
        string[] UpdateCalkitList();

        /// <summary>
        /// 选择校准文件
        /// </summary>
        /// <param name="chID"></param>
        /// <param name="calkit"></param>
        /// <returns></returns>
        bool SelectCalkit(int chID, string calkit);

        /// <summary>
        /// 非同源校准
        /// </summary>
        bool MecRTCalibrate(int chID, string str);

        /// <summary>
        /// Calibration on channel chID using the given argument string.
        /// </summary>
        bool MecCalibrate(int chID, string str);

        /// <summary>
        /// 同源校准
        /// </summary>
        bool ECalibrate(int chID, string arg);
    }
}
