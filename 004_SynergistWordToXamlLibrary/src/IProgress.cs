/*
 * Receives one call per completed conversion step, with its status text.
 */
using System;

namespace Synergist.WordToXamlLibrary
{
	public interface IProgress
	{
		void StepProgress(string statusText);
	}
}
