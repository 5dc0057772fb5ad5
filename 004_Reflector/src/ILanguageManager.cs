/*
 * Keeps the registered languages and the active one, with a change event. Languages is exposed as
 * a mutable List.
 */
using System;
using System.Collections.Generic;

using Reflector.CodeModel;

namespace Reflector
{
    public interface ILanguageManager
    {
        event EventHandler ActiveLanguageChanged;

        void RegisterLanguage(ILanguage language);
        void UnregisterLanguage(ILanguage language);

        ILanguage ActiveLanguage { get; set; }
        List<ILanguage> Languages { get; }
    }
}
