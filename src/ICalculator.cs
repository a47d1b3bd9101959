using System;
using System.Collections.Generic;
using ChahoFW;
using ChahoFW.Client.Chart;
using CALRAZO.Unit;

namespace CALRAZO
{
    /// <summary>
    /// FTA状态类
    /// </summary>
    public enum UnitMode : int
    {
        /// <summary>
        /// Selected by which state spreadsheet a model folder contains.
        /// </summary>
        Calrazo,
        VCH,
        Normal
    }

    public enum TestResultEnum : int
    {
        Passed,
        Failed,
        Rejected,
        Error
    }

    /// <summary>
    /// Screw categories. UNKNOWN is the default value, 0.
    /// </summary>
    public enum ScrewType : int
    {
        UNKNOWN,
        FQ,
        CP,
        RJ,
        CT
    }

    /// <summary>
    /// Model and channel state plus the evaluation entry points. A model must be loaded before a
    /// channel, and a channel before any test or calculation.
    /// </summary>
    public interface ICalculator
    {
        string ConnectString { get; }

        string Model { get; }

        UnitMode CurrentMode { get; }

        string Channel { get; }

        bool IsLoaded { get; }

        /// <summary>
        /// 模型包含的数据指标的标识，如："FQ1_Q,FQ1_K"
        /// </summary>
        string[] Parameters { get; }

        /// <summary>
        /// 当前模型的限值测试线集合，如： LimitLines[0] = "2.4@FQ1_Q#125|inf";
        /// </summary>
        LimitLineConfig[] Limits { get; }

        /// <summary>
        /// All statistics rows of the model. Rows with an empty Channel apply to every channel.
        /// </summary>
        ChahoFW.Common.StatisticsConfig[] Statisticses { get; }

        MarkerConfig[] Markers { get; }

        UnitScrewConfig[] Screws { get; }

        UnitChannelConfig[] Channels { get; }

        UnitChannelConfig CurrentChannel { get; }

        /// <summary>
        /// Segments of the current channel. This is reset to null whenever model state is reloaded.
        /// </summary>
        UnitSegConig[] CurrentChannelSegs { get; }

        /// <summary>
        /// 当前测试序列与标准件的间距值和公差 double[L, 4] { P0, HP, UCL, LCL }
        /// </summary>
        TraceCollection FTraces { get; }

        /// <summary>
        /// 标准件与现用模型的差异。单位mm。
        /// </summary>
        TraceCollection FStdTraces { get; }

        /// <summary>
        /// 标准件测试数据
        /// </summary>
        TraceCollection Standard { get; set; }

        /// <summary>
        /// 模型标识改变事件
        /// </summary>
        event EventHandler<string> ModelChanged;

        /// <summary>
        /// 模型通道标识改变事件
        /// </summary> 
        event EventHandler<string> ChannelChanged;

        /// <summary>
        /// Raised when a loaded model switches between Calrazo and VCH handling.
        /// </summary>
        event EventHandler<UnitMode> ModeChanged;

        /// <summary>
        /// 初始化计算组件
        /// </summary>
        /// <returns>操作结果</returns>
        bool Init();

        /// <summary>
        /// Releases what Init acquired.
        /// </summary>
        void Term();

        /// <summary>
        /// 依据指定的模型标识读取模型状态
        /// </summary>
        /// <param name="model">模型标识</param>
        /// <returns>返回true如果成功</returns>
        bool LoadModel(string model);

        /// <summary>
        /// 依据指定的通道标识读取通道状态
        /// </summary>
        /// <param name="channel">通道标识</param>
        /// <returns>返回true如果成功</returns>
        bool LoadChannel(string channel);

        /// <summary>
        /// 指定标准件测试数据读取通道状态
        /// </summary>
        /// <param name="channel">通道标识</param>
        /// <param name="standard">标准件数测试据</param>
        /// <returns>返回true如果成功</returns>
        bool LoadChannel(string channel, TraceCollection standard);

        /// <summary>
        /// 在当前模型前提下验证rXYs[3,n](nums=Offsets/Lengths/Scalings/ChMIMO*l)
        /// </summary>
        /// <param name="traces">输入采集的测试数据</param>
        /// <returns>0: passed; 1: failed; 2: rejected</returns>
        TestResultEnum Test(TraceCollection traces);

        /// <summary>
        /// 统计一组数据集
        /// </summary>
        /// <param name="tracecollection">数据集合</param>
        /// <param name="traces">统计信息</param>
        /// <returns>统计结果</returns>
        bool CalStatistics(TraceCollection tracecollection, ref TraceData[] traces);

        /// <summary>
        /// 验证rXYs[3,n](nums=Offsets/Lengths/Scalings/ChMIMO*l)
        /// </summary>
        /// <param name="traces">输入采集的测试数据</param>
        /// <param name="values">输出关键位置之间的距离/测量值</param>
        /// <returns>0: passed; 1: failed; 2: rejected</returns>
        bool Cal(TraceCollection traces, out Dictionary<string, double> values);

        /// <summary>
        /// Ver >= 2.0.0 增加对文件夹全部数据的算法转换
        /// </summary>
        /// <param name="traces">输入采集的测试数据</param>
        /// <param name="outtraces">输出关键位置之间的距离/测量值</param>
        /// <param name="args">可选数据处理参数</param>
        /// <returns>true ：算法正常输出</returns>
        bool Cal(TraceCollection traces, out TraceCollection outtraces, double[] args = null);

        /// <summary>
        /// 重新计算一组螺钉
        /// </summary>
        /// <param name="traces">输入采集的测试数据</param>
        /// <param name="screws">螺钉位置表</param>
        /// <returns>0: passed; 1: failed; 2: rejected</returns>
        bool Recal(TraceCollection traces, List<bool> screws = null);

        /// <summary>
        /// 获取可加载的模型清单
        /// </summary>
        /// <param name="models">模型清单</param>
        /// <returns>操作结果</returns>
        bool ListAvailableModels(out string[] models);

        /// <summary>
        /// 获模型可用的通道
        /// </summary>
        /// <param name="channels">通道列表</param>
        /// <returns>操作结果</returns>
        bool ListAvailableChannels(out UnitChannelConfig[] channels);

        /// <summary>
        /// Reloads data for the given channel from the given path.
        /// </summary>
        bool ReLoadUK(string path, UnitChannelConfig channel);
    }
}
