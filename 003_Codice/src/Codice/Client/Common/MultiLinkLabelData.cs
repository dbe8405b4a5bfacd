/*
 * Holds a label's text together with parallel lists of link names and link targets. A target is
 * either a URL string or an Action, stored as object. The constructors accept lists or single
 * values; the text-only one gives empty lists, so the lists are never null after construction.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.Common
{
    public class MultiLinkLabelData
    {
        public string Text;
        public List<string> LinkNames;
        /// <summary>
        /// Entries pair up by index with LinkNames and hold either a string URL or an Action, so
        /// consumers must test the type of each one. The list constructors don't check that both
        /// lists have equal length.
        /// </summary>
        public List<object> LinkActions;

        /// <summary>
        /// LinkNames keeps the caller's list by reference, while the URLs are copied into a new
        /// list.
        /// </summary>
        public MultiLinkLabelData(
            string text, List<string> linkNames, List<string> linkUrls)
        {
            Text = text;
            LinkNames = linkNames;
            LinkActions = new List<object>(linkUrls.ToArray());
        }

        public MultiLinkLabelData(
            string text, List<string> linkNames, List<Action> linkActions)
        {
            Text = text;
            LinkNames = linkNames;
            LinkActions = new List<object>(linkActions.ToArray());
        }

        public MultiLinkLabelData(string text, string linkName, string linkUrl)
        {
            Text = text;
            LinkNames = new List<string>() { linkName };
            LinkActions = new List<object>() { linkUrl };
        }

        public MultiLinkLabelData(
            string text, string linkName, Action linkAction)
        {
            Text = text;
            LinkNames = new List<string>() { linkName };
            LinkActions = new List<object>() { linkAction };
        }

        public MultiLinkLabelData(string text)
        {
            Text = text;
            LinkNames = new List<string>();
            LinkActions = new List<object>();
        }
    }
}
