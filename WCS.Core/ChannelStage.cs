namespace WCS.Core;

/// <summary>
/// 通道所处的阶段
/// </summary>
public enum ChannelStage
{
    DoLogics
}
