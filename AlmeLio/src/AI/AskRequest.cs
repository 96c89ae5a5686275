/*
 * Plain mutable data holder for one request; no field is validated, and only ActOn has a default,
 * "yes".
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace AlmeLio.AI
{
    public sealed class AskRequest
    {
        public string Prompt;
        public List<string> Keywords;
        public string ActOn = "yes";
        public string Source;
        public string Rule;
        public bool YesNo;
    }
}
