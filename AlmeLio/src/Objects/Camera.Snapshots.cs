using System.Globalization;
using AlmeLio.Cloud;
using AlmeLio.Imaging;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV;

namespace AlmeLio.Objects;

/// <summary>
/// Photos: saved to the camera's grabs folder, tagged, and sent on to FTP and cloud storage.
/// </summary>
public partial class Camera
{
    public string GrabsFolder => Folder + "grabs" + Statics.DS;

    /// <summary>
    /// Saves a photo of the current picture, from the photo URL when one is set.
    /// </summary>
    public string SaveFrame(string tags, bool ftp)
    {
        return SaveFrame(null, tags, ftp);
    }

    /// <summary>
    /// Saves frame (or, when null, the current picture) as a JPEG in the grabs folder and returns
    /// its path, or "" when there was nothing to save. applyZoom crops to the digital zoom view
    /// when the photo settings ask for it.
    /// </summary>
    public string SaveFrame(Mat frame, string tags, bool ftp = false, bool applyZoom = true)
    {
        Mat owned = null;
        Mat zoomed = null;
        try
        {
            if (frame == null)
            {
                owned = GetHighResFrame(!string.IsNullOrEmpty(PhotoURL)).GetAwaiter().GetResult();
                frame = owned;
            }

            if (frame == null || frame.IsEmpty)
                return "";

            var sl = CameraObject.savelocal;
            if (applyZoom && sl.applydigitalzoom && ZFactor > 1)
            {
                var sz = frame.RealSize();
                zoomed = Processing.Extract(frame, ViewRectangleAdjust(sz.Width, sz.Height));
                frame = zoomed;
            }

            var path = NewGrabPath();
            Imaging.Encoder.EncodeStaticToFile(frame, frame.RealSize(), path, sl.quality, string.IsNullOrEmpty(sl.text) ? null : sl.text);
            PhotoSaved(path, tags, ftp);
            return path;
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, this, "SaveFrame", false);
            return "";
        }
        finally
        {
            zoomed?.Dispose();
            owned?.Dispose();
        }
    }

    /// <summary>
    /// Saves an already encoded JPEG as a photo.
    /// </summary>
    public string SaveFrameBytes(byte[] jpeg, string tags, bool ftp)
    {
        try
        {
            var path = NewGrabPath();
            File.WriteAllBytes(path, jpeg);
            PhotoSaved(path, tags, ftp);
            return path;
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, this, "SaveFrameBytes", false);
            return "";
        }
    }

    /// <summary>
    /// A new file name in the grabs folder from the photo file name pattern: {0} is the local time
    /// and {id} the camera id.
    /// </summary>
    private string NewGrabPath()
    {
        var folder = GrabsFolder;
        if (!Directory.Exists(folder))
            Directory.CreateDirectory(folder);
        var pattern = string.IsNullOrEmpty(CameraObject.savelocal.filename) ? "{0:yyyy-MM-dd_HH-mm-ss_fff}.jpg" : CameraObject.savelocal.filename;
        var name = string.Format(CultureInfo.InvariantCulture, pattern.Replace("{id}", ObjectID.ToString(CultureInfo.InvariantCulture)), DateTime.Now);
        if (!name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
            name += ".jpg";
        return folder + Path.GetFileName(name);
    }

    private void PhotoSaved(string path, string tags, bool ftp)
    {
        FileOperations.SetFilePermissions(path);
        if (!string.IsNullOrEmpty(tags))
            Statics.AddImageTags(this, Path.GetFileName(path), tags);
        if (ftp)
            FTP.FtpPhoto(path, Statics.Conf.Language, out _);
        if (CameraObject.settings.cloudprovider.images && !Statics.Restricted)
            CloudGateway.Upload(this, path);
        Logger.LogMessage("Saved photo " + Path.GetFileName(path), this, "SaveFrame");
    }
}
