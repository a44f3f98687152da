using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace G70xToolMP.AppCore;

/// <summary>
/// One alarm of a tank (warning or shutdown): its threshold, its N.C. polarity below it and its target output.
/// Equal by value; raises PropertyChanged under the property's name on a change.
/// </summary>
public class AlarmSettings : INotifyPropertyChanged
{
    int threshold;
    bool belowNC;
    int target;

    public event PropertyChangedEventHandler? PropertyChanged;

    public AlarmSettings(int threshold, bool belowNC, int target)
    {
        this.threshold = threshold;
        this.belowNC = belowNC;
        this.target = target;
    }

    public int Threshold { get => threshold; set => set(ref threshold, value); }

    public bool BelowNC { get => belowNC; set => set(ref belowNC, value); }

    public int Target { get => target; set => set(ref target, value); }

    /// <summary>
    /// The event carries the caller's property name, and GTank's handlers switch on those names.
    /// Renaming a property stops its changes from reaching the tank.
    /// </summary>
    void set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (!EqualityComparer<T>.Default.Equals(field, value))
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public override bool Equals(object? obj)
    {
        // Equals and GetHashCode use the same three fields. Because those fields are mutable,
        // changing one alters the hash of an instance already held in a hash set.
        return obj is AlarmSettings s && (s.threshold, s.belowNC, s.target) == (threshold, belowNC, target);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(threshold, belowNC, target);
    }
}
