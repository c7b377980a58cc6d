/*
 * Declares the readiness, presence, install and pause hooks of a USB platform.
 */
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace ZalnoVo.Startup {
    public interface IUsbPlatform { bool Ready(); bool Present(); int Install(bool existing); void Pause(); }
}
