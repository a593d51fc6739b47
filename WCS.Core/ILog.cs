namespace WCS.Core;

/// <summary>
/// 日志对象,由World.Log记录到当前通道
/// </summary>
public interface ILog
{
}
