/*
 * Declares name-based access to properties, methods and events, with typed get, set and call.
 */
namespace WCS.Core;
public interface IProtocolProxy
{
    void Set<T>(string propertyName, T value);
    T Get<T>(string propertyName);
    T CallReturn<T>(string methodName, params object[] args);
    void CallVoid(string methodName, params object[] args);
    void AddEvent(string eventName, Delegate delgate);
    void RemoveEvent(string eventName, Delegate delgate);
}
