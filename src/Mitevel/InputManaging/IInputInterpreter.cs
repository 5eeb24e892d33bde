/*
 * Interprets input strings separately as plain, held and up input, exposes its input context, and
 * reacts when the app regains focus.
 */
using UnityEngine;

namespace Mitevel.InputManaging
{
    public interface IInputInterpreter

    {
        InputContextOptions InputContext { get; }
        void InterpretInput(string input);

        void InterpretHeldInput(string input);

        void InterpretUpInput(string input);
        void OnRefocusApp();
    }
}
