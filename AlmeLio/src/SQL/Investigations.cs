/*
 * Stores investigations as SQLite rows whose file and photo link lists live in JSON string
 * columns. The Ignore-marked list properties parse those columns once, on first access, into
 * cached lists. The add and remove methods change the cached list and then serialize it back into
 * its column, so the next save writes the change.
 */
using AlmeLio.Utilities;
using SQLite;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace AlmeLio.SQL
{
    public class FileLink
    {
        public int ID { get; set; }
        public int Offset { get; set; }
        public string Comment { get; set; }
        public string Ident { get; set; }
    }

    public class PhotoLink
    {
        public int ObjectID { get; set; }
        public string Filename { get; set; }
        public string Comment { get; set; }
        public string Ident { get; set; }
    }

    public class Investigations
    {
        /// <summary>
        /// Filled from the JSON columns on first read. Once set, later direct writes to FileIDsJson
        /// or PhotosJson are not parsed again.
        /// </summary>
        private List<FileLink> _fileIDs;
        private List<PhotoLink> _photos;

        [PrimaryKey] [AutoIncrement] public int ID { get; set; }
        public string Name { get; set; }
        public string Notes { get; set; }
        public DateTime Date { get; set; }
        public bool Open { get; set; }
        public string FileIDsJson { get; set; }
        public string PhotosJson { get; set; }

        [Ignore]
        public List<FileLink> FileIDs
        {
            get
            {
                // A null or empty column yields a new empty list, so adding works on a fresh row.
                _fileIDs ??= string.IsNullOrEmpty(FileIDsJson)
                        ? []
                        : Json.Deserialize<List<FileLink>>(FileIDsJson);

                return _fileIDs;
            }
        }

        [Ignore]
        public List<PhotoLink> Photos
        {
            get
            {
                _photos ??= string.IsNullOrEmpty(PhotosJson)
                        ? []
                        : Json.Deserialize<List<PhotoLink>>(PhotosJson);

                return _photos;
            }
        }

        public void AddFileLink(FileLink fileLink)
        {
            FileIDs.Add(fileLink);
            FileIDsJson = JsonSerializer.Serialize(FileIDs);
        }

        public void RemoveFileLink(FileLink fileLink)
        {
            // FileLink does not override equality, so Remove matches by reference. Only an
            // instance taken from FileIDs is removed; an equal-valued new object leaves the list
            // unchanged, but the column is still rewritten.
            FileIDs.Remove(fileLink);
            FileIDsJson = JsonSerializer.Serialize(FileIDs);
        }

        public void AddPhoto(PhotoLink photoLink)
        {
            Photos.Add(photoLink);
            PhotosJson = JsonSerializer.Serialize(Photos);
        }

        public void RemovePhotoLink(PhotoLink photoLink)
        {
            Photos.Remove(photoLink);
            PhotosJson = JsonSerializer.Serialize(Photos);
        }
    }
}
