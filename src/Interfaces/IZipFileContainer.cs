/*
 * Contract for reading chosen items from a container file into strings keyed by item id, and for
 * writing a dictionary of item strings into one container file.
 */
using System.Collections.Generic;


namespace Intuit.Application.ProSeries.ZipFileContainerAPI.Interfaces
{
    public interface IZipFileContainer
    {
        Dictionary<string, string> ReadZipFileContainer(string fileToRead, List<string> itemIds);
        bool WriteZipFileContainer(string fileToWrite, Dictionary<string,string> itemDatas);
    }
}
