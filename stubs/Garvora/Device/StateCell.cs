// Stand-in for the maker's Garvora.Device library: the observable cell the apps bind to.
namespace Garvora.Device;

/// <summary>A value that tells when it changes. Setting an equal value raises nothing.</summary>
public sealed class StateCell<T>(T initial)
{
    private readonly object _gate = new();
    private T _value = initial;

    public event Action<T>? Changed;

    public T Value
    {
        get { lock (_gate) return _value; }
        set
        {
            lock (_gate)
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
            }
            Changed?.Invoke(value);
        }
    }
}
