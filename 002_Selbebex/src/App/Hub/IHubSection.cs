/*
 * Contract for a hub page; OnHidden defaults to a no-op and FillsHeight to false unless a section
 * redeclares them.
 */
using System;
using System.Windows;

namespace Selbebex.App.Hub;

    /// <summary>A page shown inside the hub.</summary>
    internal interface IHubSection : IDisposable
    {
        string Title { get; }
        string Subtitle { get; }
        UIElement Root { get; }
        void OnShown();
        public void OnHidden() { }
        public bool FillsHeight => false;
    }
