using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using ComponentPro.Security.Certificates;
using ComponentPro.Security.Cryptography;
using ComponentPro.Security.Cryptography.Pkcs;
using System.IO;

namespace ComponentPro.Security.Cryptography.Pkcs
{
    /// <summary>
    /// The base class for signed data and signed-and-enveloped data.
    /// </summary>
    [Serializable]
    public abstract class PkcsCore : c_S7, IDeserializationCallback
    {
        // the serialization helper
        private c_T7 serializationHelper;

        /// <summary>
        /// Subclasses rebuild their state from the serialization context here; c_S7.c_V7 calls it.
        /// </summary>
        internal abstract void LoadObject(c_T7 context);
        /// <summary>
        /// Counterpart of LoadObject; c_S7.c_U7 calls it when the object is serialized.
        /// </summary>
        internal abstract void SaveObject(c_T7 context);

        // the constructor
        internal PkcsCore()
        {
            // create the serialization helper
            serializationHelper = new c_T7(this);
        }

        // copies all data from the input stream to the output stream
        internal static void CopyStream(Stream input, Stream output)
        {
            // a buffer for reading
            byte[] buffer = new byte[4096];

            // read all data
            while (true)
            {
                // read a chunk
                int read = input.Read(buffer, 0, buffer.Length);

                // end of data ?
                if (read == 0)
                {
                    // finish
                    break;
                }

                // write it
                output.Write(buffer, 0, read);
            }
        }

        // loads a PKCS object from the stream
        internal static PkcsCore Load(Stream input, c_RUB settings, bool option)
        {
            // check parameters
            if (input == null)
            {
                // This is checked before any decoding starts, so a null stream fails here and not
                // inside CopyStream.
                throw new ArgumentNullException("input");
            }

            //
            PkcsLoader loader = new PkcsLoader(settings, option);
            // The decoder pushes each chunk into the loader, and the loader picks the concrete
            // result from the content type it reads.
            Stream decoder = new c_MEA(loader);
            CopyStream(input, decoder);

            // cleanup
            decoder.Close();
            // Both streams are closed, so the caller's input stream cannot be used after Load
            // returns.
            input.Close();

            // return
            return loader.Result;
        }

        //
        void c_S7.c_U7(c_T7 context)
        {
            // save data
            SaveObject(context);
        }

        //
        void c_S7.c_V7(c_T7 context)
        {
            // load and decode the message
            LoadObject(context);
        }

        //
        void IDeserializationCallback.OnDeserialization(object sender)
        {
            // Once deserialization is complete, the helper is replaced by the one that c_U7
            // returns.
            serializationHelper = serializationHelper.c_U7(this);
        }

        //
        private class PkcsLoader : ContentInfoCore
        {
            // the pkcs core to create
            private PkcsCore result;

            //
            private readonly c_RUB settings;
            /// <summary>
            /// Settings and option are only stored here; CreateContent hands them to whichever
            /// object it builds.
            /// </summary>
            private readonly Boolean option;

            //
            public PkcsLoader(c_RUB settings, Boolean option)
                : base(false)
            {
                this.settings = settings;
                this.option = option;
            }

            //
            protected override c_WGA CreateContent()
            {
                // get the PKCS object type id
                switch (ContentType.Value)
                {
                    case "1.2.840.113549.1.7.2":
                        {
                            // make the object
                            c_CPA signedData = new c_CPA();
                            // Settings and option are assigned before c_ZC, so they already apply
                            // while the object decodes.
                            signedData.c_H3B = this.settings;
                            signedData.c_M3B = this.option;

                            // load and decode the object
                            signedData.c_ZC(this);

                            // return
                            result = signedData;
                            return signedData;
                        }

                    case "1.2.840.113549.1.7.3":
                        {
                            // make the object
                            c_Q1B envelopedData = new c_Q1B();
                            // Settings and option are assigned before c_ZC, as in the first case.
                            envelopedData.c_H3B = this.settings;
                            envelopedData.c_M3B = this.option;

                            // load and decode the object
                            envelopedData.c_ZC(this);

                            // return
                            result = envelopedData;
                            return envelopedData;
                        }
                }

                // we should not get here
                return null;
            }

            //
            public PkcsCore Result
            {
                // This is null when the content type matched neither case in CreateContent.
                get { return result; }
            }
        }
    }
}
