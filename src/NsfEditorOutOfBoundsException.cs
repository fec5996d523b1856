/*
 * Exception for out-of-range conditions; it derives straight from Exception, so handlers that
 * catch NsfEditorException do not catch it.
 */
using System;

namespace Rockman2NsfEditor
{
    class NsfEditorOutOfBoundsException : Exception
    {
        public NsfEditorOutOfBoundsException() : base() {}
        public NsfEditorOutOfBoundsException(string message) : base(message) { }
        public NsfEditorOutOfBoundsException(string message, Exception inner) : base(message, inner) { }
    }
}
