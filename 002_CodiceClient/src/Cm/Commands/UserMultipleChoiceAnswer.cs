/*
 * Asks the console user to choose one of several typed answers. The message is printed first,
 * followed by a numbered list of options with their key letters. It then prompts repeatedly until
 * the input picks an option by its one-based digit or by its key letter, or is empty while a
 * default exists. Answer<T> pairs a value with a description, a lowercase key letter taken from
 * that description, and a default flag. Its factory methods build an answer from plain or
 * localized text. The printer and reader are passed in, and Ask writes to one and reads from the
 * other.
 */
using System;

using Codice.Client.BaseCommands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class UserMultipleChoiceAnswer
    {
        internal class Answer<T>
        {
            internal char Key { get { return mKey; } }
            internal T Value { get { return mValue; } }
            internal string Description { get { return mDescription; } }
            internal bool IsDefault { get { return mIsDefault; } }

            internal Answer(T value, string description, char key, bool isDefault)
            {
                mValue = value;
                mDescription = description;
                mKey = key;
                mIsDefault = isDefault;
            }

            internal static Answer<T> Build(T value, string description)
            {
                return new Answer<T>(value,
                    description,
                    GetFirstLetter(description),
                    false);
            }

            internal static Answer<T> BuildDefault(T value, string description)
            {
                return new Answer<T>(value,
                    description,
                    GetFirstLetter(description),
                    true);
            }

            internal static Answer<T> Build(T value, BaseCommandsLocalization.Name description)
            {
                string desc = BaseCommandsLocalization.GetString(description);

                return new Answer<T>(value,
                    desc,
                    GetFirstLetter(desc),
                    false);
            }

            internal static Answer<T> BuildDefault(T value, BaseCommandsLocalization.Name description)
            {
                string desc = BaseCommandsLocalization.GetString(description);

                return new Answer<T>(value,
                    desc,
                    GetFirstLetter(desc),
                    true);
            }

            internal static Answer<T> Build(
                T value,
                BaseCommandsLocalization.Name description,
                params object[] args)
            {
                string desc = BaseCommandsLocalization.GetString(description, args);

                return new Answer<T>(value,
                    desc,
                    GetFirstLetter(desc),
                    false);
            }

            internal static Answer<T> BuildDefault(
                T value,
                BaseCommandsLocalization.Name description,
                params object[] args)
            {
                string desc = BaseCommandsLocalization.GetString(description, args);

                return new Answer<T>(value,
                    desc,
                    GetFirstLetter(desc),
                    true);
            }

            /// <summary>
            /// Returns the first letter of the description, lowercased, skipping digits and
            /// punctuation, so "2 Keep" gives 'k'. If the text has no letter, '\0' is returned.
            /// </summary>
            static char GetFirstLetter(string str)
            {
                foreach (char c in str)
                {
                    if (!Char.IsLetter(c))
                        continue;

                    return Char.ToLower(c);
                }

                return '\0';
            }

            readonly char mKey;
            readonly T mValue;
            readonly string mDescription;
            readonly bool mIsDefault;
        }

        internal UserMultipleChoiceAnswer(IConsolePrinter printer, IConsoleReader reader)
        {
            mPrinter = printer;
            mReader = reader;
        }

        internal Answer<T> Ask<T>(
            BaseCommandsLocalization.Name message,
            params Answer<T>[] options)
        {
            return Ask(BaseCommandsLocalization.GetString(message), options);
        }

        internal Answer<T> Ask<T>(
            string message, 
            params Answer<T>[] options)
        {
            mPrinter.WriteLine(message);

            // At most one option may be the default; a second one throws here, after the message
            // is printed but before the list is shown or any input is read.
            Answer<T> defaultOption = GetDefaultOption(options);

            string[] keys = new string[options.Length];

            for (int i = 0; i < options.Length; i++)
            {
                mPrinter.WriteLine(BuildMessage(i + 1, options[i]));
                // Each key is turned into a one-character string so BuildPrompt can join the keys
                // with "/", for example "k/d".
                keys[i] = options[i].Key + "";
            }

            string question = BuildPrompt(keys, defaultOption);

            while (true)
            {
                mPrinter.Write(question);

                string answer = mReader.ReadLine();

                // An empty line, or null from the reader, returns the default option when there is
                // one.
                if (string.IsNullOrEmpty(answer) && defaultOption != null)
                    return defaultOption;

                // With no default, an empty line just prompts again.
                if (answer != null && answer.Length == 0)
                    continue;

                // Only the first character counts and it is lowercased, so "Delete" matches key
                // 'd'.
                char answerLetter = Char.ToLower(answer[0]);

                Answer<T> answerValue;
                // A digit is treated as a one-based position, so '2' - '0' = 2 selects options[1].
                // Because only one character is read, typing "10" selects option 1.
                bool bFound = Char.IsNumber(answerLetter) ?
                    TryGetAnswerByIndex(options, answerLetter - '0', out answerValue) :
                    TryGetAnswerByKey(options, answerLetter, out answerValue);

                // Input that matches nothing prints no error; the loop shows the prompt again.
                if (bFound)
                    return answerValue;
            }
        }

        /// <summary>
        /// Produces lines such as "  1. Keep (k)"; the default option also gets the localized
        /// default word, lowercased, in square brackets.
        /// </summary>
        static string BuildMessage<T>(int index, Answer<T> answer)
        {
            if (!answer.IsDefault)
                return string.Format("  {0}. {1} ({2})", index, answer.Description, answer.Key);

            string defaultTag = " [" + BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.DEFAULT).ToLowerInvariant() + "]";

            return string.Format("  {0}. {1} ({2}) {3}",
                index, answer.Description, answer.Key, defaultTag);
        }

        /// <summary>
        /// Uses the localized prompt template with the joined keys, plus the default option's
        /// description when a default exists.
        /// </summary>
        static string BuildPrompt<T>(string[] keys, Answer<T> defaultOption)
        {
            if (defaultOption != null)
                return BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.AnswerPromptWithDefault,
                    String.Join("/", keys),
                    defaultOption.Description);

            return BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.AnswerPrompt,
                String.Join("/", keys));
        }

        /// <summary>
        /// Positions outside 1..options.Length are rejected, and 0 counts as out of range.
        /// </summary>
        static bool TryGetAnswerByIndex<T>(
            Answer<T>[] options, 
            int index,
            out Answer<T> answer)
        {
            if (index < 1 || index > options.Length)
            {
                answer = null;
                return false;
            }

            answer = options[index - 1];
            return true;
        }

        /// <summary>
        /// Linear search in which the first match wins, so when two descriptions share a first
        /// letter, only the earlier option can be chosen by letter.
        /// </summary>
        static bool TryGetAnswerByKey<T>(
            Answer<T>[] options,
            char key,
            out Answer<T> answer)
        {
            foreach (Answer<T> option in options)
            {
                if (option.Key != key)
                    continue;

                answer = option;
                return true;
            }

            answer = null;
            return false;
        }

        /// <summary>
        /// Returns null when no option is marked as default.
        /// </summary>
        static Answer<T> GetDefaultOption<T>(Answer<T>[] options)
        {
            Answer<T> result = null;

            foreach (Answer<T> option in options)
            {
                if (!option.IsDefault)
                    continue;

                if (result != null)
                    throw new InvalidOperationException(
                        "More than one default option defined");

                result = option;
            }

            return result;
        }

        readonly IConsolePrinter mPrinter;
        readonly IConsoleReader mReader;
    }
}
