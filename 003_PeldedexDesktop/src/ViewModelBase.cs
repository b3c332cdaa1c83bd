using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Peldedex.Desktop;

internal abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false and raises nothing when the default comparer finds the values equal.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Exception types that mean "the service round trip behind this operation
    /// failed" — an I/O error on the pipe, a timeout, or a malformed/unexpected
    /// reply body — as distinct from a programming error or an unrelated
    /// framework failure. Background loops catch these to skip one cycle while
    /// keeping their timer alive; every other exception type keeps propagating
    /// unchanged so genuine bugs stay visible.
    /// </summary>
    internal static bool IsServiceRequestFailure(Exception exception)
    {
        // ObjectDisposedException derives from InvalidOperationException, so it counts here too.
        return exception is IOException or UnauthorizedAccessException
            or InvalidOperationException or InvalidDataException or TimeoutException
            or JsonException;
    }
}
