/*
 * Prompts on the console until the reply matches a localized yes or no word, and returns which
 * one, or NotValid when input ends. The accepted words come from localized strings split on ';',
 * and each list is loaded lazily once per instance.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using MessageId = Codice.Client.BaseCommands.BaseCommandsLocalization.Name;

using System;
using System.Collections.Generic;


namespace Codice.Client.Cm.Commands
{
    internal class UserAnswer
    {
        internal UserAnswer(
            IConsolePrinter printer,
            IConsoleReader reader)
        {
            mPrinter = printer;
            mReader = reader;
        }

        internal enum Answer
        {
            NotValid = 0,
            Yes = 1,
            No = 2,
        }

        /// <summary>
        /// Prints the message before every read, so each invalid reply repeats the prompt; a null
        /// line, meaning end of input, returns NotValid instead of looping.
        /// </summary>
        public Answer AskYesNo(string message)
        {
            Answer result = Answer.NotValid;

            // Repeats with no retry limit until the reply is valid or the input ends.
            do
            {
                mPrinter.WriteLine(message);
                string line = mReader.ReadLine();
                if (line == null)
                    return Answer.NotValid;
                result = GetAnswer(line);
            } while (result == Answer.NotValid);

            return result;
        }

        /// <summary>
        /// Yes is tested before no, so a word present in both lists counts as yes.
        /// </summary>
        Answer GetAnswer(string userAnswer)
        {
            if (IsYesAnswer(userAnswer))
                return Answer.Yes;

            if (IsNoAnswer(userAnswer))
                return Answer.No;

            return Answer.NotValid;
        }

        bool IsYesAnswer(string userAnswer)
        {
            if (mValidYesAnswers == null)
            {
                LoadValidYesAnswers();
            }

            return IsValidAnswer(userAnswer, mValidYesAnswers);
        }

        bool IsNoAnswer(string userAnswer)
        {
            if (mValidNoAnswers == null)
            {
                LoadValidNoAnswers();
            }

            return IsValidAnswer(userAnswer, mValidNoAnswers);
        }

        /// <summary>
        /// Uses current-culture, case-insensitive equality against each word, so 'YES' matches
        /// 'yes'; an empty list never matches.
        /// </summary>
        bool IsValidAnswer(string userAnswer, IList<string> validAnswers)
        {
            foreach (string validAnswer in validAnswers)
            {
                if (StringComparer.CurrentCultureIgnoreCase.Equals(
                    validAnswer, userAnswer))
                {
                    return true;
                }
            }

            return false;
        }

        void LoadValidNoAnswers()
        {
            mValidNoAnswers = LoadValidAnswers(MessageId.NoValidAnswers);
        }

        void LoadValidYesAnswers()
        {
            mValidYesAnswers = LoadValidAnswers(MessageId.YesValidAnswers);
        }

        /// <summary>
        /// Empty entries are dropped, so 'yes;y;;' yields two words.
        /// </summary>
        IList<string> LoadValidAnswers(
            BaseCommandsLocalization.Name validAnswersId)
        {
            string validAnswersString =
                BaseCommandsLocalization.GetString(validAnswersId);

            char[] separatorChars = new char[] { ';' };

            return validAnswersString.Split(
                separatorChars, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Each stays null until the first check that needs it.
        /// </summary>
        IList<string> mValidYesAnswers;
        IList<string> mValidNoAnswers;
        IConsolePrinter mPrinter;
        IConsoleReader mReader;
    }
}
