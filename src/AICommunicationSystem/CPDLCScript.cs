/*
 * Holds an ordered list of outgoing CPDLC messages. Each added message gets empty strings for its
 * first two fields and for the header's first field, and carries only the caller's text and
 * response requirement.
 */
using AICommunicationSystem;
using UnityEngine;

namespace AICommunicationSystem
{
	public class CPDLCScript 
	{ 
		/// <summary>
		/// Messages are appended in call order, so callers read replies back in the order they were
		/// added.
		/// </summary>
		public System.Collections.Generic.List<CPDLCSystem.CPDLCMessage.Message> CPDLCMessagesInScript = new();
		public void AddCPDLCMessageToScript(string messageContent, CPDLCSystem.CPDLCHeader.ResponseRequired responseRequired)
		{
			CPDLCSystem.CPDLCMessage.Message message = new(
				string.Empty,
				string.Empty,
				CPDLCSystem.CPDLCMessage.MESSAGE_TYPE.CPDLC,
				messageContent,
				new CPDLCSystem.CPDLCHeader(string.Empty, responseRequired));

			CPDLCMessagesInScript.Add(message);
		}
	}
}
