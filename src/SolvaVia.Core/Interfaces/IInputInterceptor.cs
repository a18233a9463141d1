/*
 * Disposable input hook contract with install, uninstall and an installed flag.
 */
using SolvaVia.Core.Models;
using System;

namespace SolvaVia.Core.Interfaces
{
    public interface IInputInterceptor : IDisposable
    {
        bool IsInstalled { get; }
        void Install();
        void Uninstall();
    }
}
