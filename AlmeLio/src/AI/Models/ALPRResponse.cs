/*
 * Deserialization shape of an ALPR reply: shared status fields plus plate predictions, each with
 * pixel box corners, label, confidence, zone indexes and an ignored flag.
 */
using AlmeLio.Utilities;
using System;
using System.Collections.Generic;

namespace AlmeLio.AI.Models
{
    public class ALPRResponse : BaseResponse
    {
        public Prediction[] predictions { get; set; }
        public class Prediction
        {
            public int x_min { get; set; }
            public int x_max { get; set; }
            public int y_min { get; set; }
            public int y_max { get; set; }
            public string label { get; set; }
            public double confidence { get; set; }
            public bool found { get; set; }
            public List<int> zones { get; set; }
            public bool ignored { get; set; } = false;//If the object found is in the ignored zone
        }

        /// <summary>
        /// Set to UTC now when the object is constructed, not read from the reply.
        /// </summary>
        public DateTime Created = DateTime.UtcNow;
    }
}
