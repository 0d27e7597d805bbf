/*
 * Switches a FICS server between plain and timeseal-encoded output: Reset detaches it, Activate
 * installs this object as the server's encryptor and sends the opening TIMESTAMP line, and Encode
 * passes each outgoing block to a TimesealEncryptor.
 */
namespace ChessClub
{
    public class FicsTimeseal : FicsEncryptor
    {
        public FicsServer FicsServer;
        public TimesealEncryptor Encryptor;
        public bool IsActive;

        public FicsTimeseal(FicsServer server)
        {
            FicsServer = server;
            Encryptor = new TimesealEncryptor();
            Reset();
        }

        public void Reset()
        {
            IsActive = false;
            FicsServer.Encryptor = null;
        }

        public void Activate()
        {
            // The guard keeps repeated calls from resending that line until Reset runs.
            if (!IsActive)
            {
                IsActive = true;
                FicsServer.Encryptor = this;
                FicsServer.Send("TIMESTAMP|openseal|Chess Club app on Windows Phone 7|\n");
            }
        }

        public byte[] Encode(byte[] data, int start, int length)
        {
            return Encryptor.Encode(data, start, length);
        }
    }
}
