/*
 * Contract for an object recognizer: it returns found objects for one image and exposes its
 * classes as JSON or as translated text for a language code.
 */
using AlmeLio.AI.Models;
using Emgu.CV;
using Emgu.CV.Structure;
using System.Collections.Concurrent;
using System.Text.Json;
using static AlmeLio.AI.Models.ObjectResponse;

namespace AlmeLio.AI.ObjectRecognizers
{
    public interface IObjectRecognizer
    {
        public Task<List<FoundObject>> Process(ArraySegment<byte> jpeg, Mat frame);
        public bool Available { get; }
        public string ClassesJSON(string lc);
        public string Translate(string classes, string lc, out string valueList);
    }
}
