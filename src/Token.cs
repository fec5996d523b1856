/*
 * Tagged value holding a label name, an address string or a single byte, with Type telling which
 * property carries the data.
 */
using System;

namespace Rockman2NsfEditor
{
    class Token
    {
        public enum TokenType
        {
            Label,
            Byte,
            Address
        }

        public TokenType Type { get; set; }

        public string Label { get; set; }
        public string Address { get; set; }
        public byte Value { get; set; }

        public Token(String label)
        {
            Type = TokenType.Label;
            Label = label;
        }

        /// <summary>
        /// Type is stored as passed, so this constructor sets only Address whatever type the caller
        /// gives.
        /// </summary>
        public Token(TokenType type, String address)
        {
            Type = type;
            Address = address;
        }

        public Token(byte b)
        {
            Type = TokenType.Byte;
            Value = b;
        }



    }
}
