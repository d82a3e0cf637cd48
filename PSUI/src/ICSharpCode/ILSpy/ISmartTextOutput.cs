/*
 * Extends text output with adding UI elements, each supplied as a function that builds it.
 */
using System;
using System.Windows;
using ICSharpCode.Decompiler;

namespace ICSharpCode.ILSpy
{
	public interface ISmartTextOutput : ITextOutput
	{
		void AddUIElement(Func<UIElement> element);
	}
}
