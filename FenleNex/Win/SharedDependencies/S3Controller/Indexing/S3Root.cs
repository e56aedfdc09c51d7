/*
 * Top-level directory of the index: an S3Directory with no parent, so its Name equals optionalPath
 * and it loads its children the same way. All three IEnumerator members throw
 * NotSupportedException, so it cannot be enumerated.
 */
using FenleNex.Win.SharedDependencies.S3Controller.Client;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.Indexing;
using System;
using System.Collections;

namespace FenleNex.Win.SharedDependencies.S3Controller.Indexing
{
    public class S3Root : S3Directory, IIndexRoot, IEnumerator
    {
        public S3Root(IS3Client s3Client, string optionalPath = null) : base(optionalPath, null, s3Client)
        {

        }

        public object Current
        {
            get => throw new NotSupportedException();
        }

        public bool MoveNext()
        {
            throw new NotSupportedException();
        }

        public void Reset()
        {
            throw new NotSupportedException();
        }
    }
}
