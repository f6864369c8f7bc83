/*
 * Plain data holder for one credential prompt: caption and prompt text, challenge label and value,
 * secret label and value with length limits, flags and a save option.
 */
using System;

namespace Galvira.FinModel
{
    /// <summary>
    /// Credential structure.
    /// </summary>
    internal class OnlineCredential
    {
        internal OnlineCredentialFlags Flags;
        internal string Caption;
        internal string Prompt;
        internal string ChallengeLabel;
        internal string ChallengeValue;
        internal string SecretLabel;
        internal string SecretValue;
        internal int SecretMinLength;
        internal int SecretMaxLength;
        internal string SaveOption;
    }
}
