/*
 * Callbacks that receive a PlcItem and its value, in typed and object forms.
 */
namespace WCS.Core;

public delegate void ValueChangedHandler<T>(PlcItem<T> sender, T value);
public delegate void ValueChangedHandler(PlcItem sender, object value);
