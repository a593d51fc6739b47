/*
 * World.SetOrder adds this value to its target system's level.
 */
namespace WCS.Core;

public enum OrderType : int //绝对优先级
{
    Before = -1,
    After = 1
}
