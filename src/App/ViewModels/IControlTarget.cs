using ProtonReplay.App.Models;

namespace ProtonReplay.App.ViewModels;

/// <summary>
/// What <see cref="ShuttleViewModel"/> may ask of the application.
/// </summary>
/// <remarks>
/// The shuttle works through the same entry points as the panel rather than through a second copy
/// of the logic. Asking here means the same as pressing the matching button.
/// </remarks>
public interface IControlTarget
{
    /// <summary>Press a controller action.</summary>
    void Execute(ControlAction action);

    /// <summary>Play at the given speed.</summary>
    void PlayAt(double speed);

    /// <summary>Set the speed as a percentage.</summary>
    void SetSpeedPercent(double percent);

    /// <summary>Step through replay by the given number of phases.</summary>
    void StepPhases(int phases);

    /// <summary>Let go of an action that is held rather than latched.</summary>
    void Release(ControlAction action);
}
