using Alrara.Display.Protocol;

namespace Alrara.Display.Input;

/// <summary>Where the tablet's input goes: the real injector, or the recorder when injection is off.</summary>
public interface IInputSink : IDisposable
{
    void Pointer(in PointerEvent e, CoordinateMapper map, int maxContacts);
    void Scroll(in ScrollEvent e);
    void Keys(KeyCommand cmd);
    /// <summary>Lifts every key, button and contact still held, so a dropped link leaves nothing stuck.</summary>
    void ReleaseAll();
}
