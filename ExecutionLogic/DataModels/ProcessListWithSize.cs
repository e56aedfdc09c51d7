using System.Collections.Generic;
using IBusinessLogic.Entities.Process;

namespace ExecutionLogic.DataModels
{
    /// <summary>
    /// The processes indexing found, in order, and the bytes of the files among them.
    /// </summary>
    public class ProcessListWithSize
    {
        public ProcessListWithSize()
        {
            ProcessList = new List<IProcess>();
        }

        public List<IProcess> ProcessList { get; set; }

        public long TotalSizeToProcess { get; set; }
    }
}
