/*
 * Exception type the track decoder raises for decoding failures, which batch decoding catches and
 * records per track.
 */
using System;

namespace Rockman2NsfEditor
{
    class NsfEditorException : Exception
    {
        public NsfEditorException() : base() { }
        public NsfEditorException(string message) : base(message) { }
        public NsfEditorException(string message, Exception inner) : base(message, inner) { }
    }
}
