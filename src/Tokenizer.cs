using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Rockman2NsfEditor
{
    /// <summary>
    /// Splits the trimmed body lines of a music track into tokens: "Name:" is a label, a mnemonic
    /// or a hex byte is a byte, and any other word is an address naming a label.
    /// </summary>
    class Tokenizer
    {
        private static readonly Regex HexByte = new Regex("^[0-9A-Fa-f]{1,2}$");

        private List<string> _lines;
        private dynamic _opcode;
        private string[] _words = new string[0];
        private int _wordIndex = 0;
        private int _nextLine = 0;

        /// <summary>
        /// Zero-based index of the line the last token came from.
        /// </summary>
        public int CurrentLine { get; private set; }

        public Tokenizer(List<string> lines, dynamic opcode)
        {
            _lines = lines;
            _opcode = opcode;
        }

        /// <summary>
        /// Returns null after the last token.
        /// </summary>
        public Token GetToken()
        {
            while (_wordIndex >= _words.Length)
            {
                if (_nextLine >= _lines.Count) return null;
                CurrentLine = _nextLine;
                _words = _lines[_nextLine++].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                _wordIndex = 0;
            }

            string word = _words[_wordIndex++];
            if (word.EndsWith(":"))
                return new Token(word.Substring(0, word.Length - 1));
            foreach (var code in _opcode)
            {
                if (word.ToLower() == ((string)code.mnemonic).ToLower())
                    return new Token(Convert.ToByte((string)code.code, 16));
            }
            if (HexByte.IsMatch(word))
                return new Token(Convert.ToByte(word, 16));
            return new Token(Token.TokenType.Address, word);
        }
    }
}
