// Stand-in of the touch client's framework (hs_client_framework): the client is a host program and
// is not rebuilt. Only the members the plug-in and the example host call, each doing plainly what
// its name says.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Controls;

namespace hs_client_framework
{
    /// <summary>The client's log: one line per call to standard error.</summary>
    public static class CLog
    {
        public static void logError(string _text)
        {
            Console.Error.WriteLine("ERROR " + _text);
        }

        public static void logInfo(string _text)
        {
            Console.Error.WriteLine("INFO  " + _text);
        }

        public static void logInfo(string _tag, string _text)
        {
            Console.Error.WriteLine("INFO  [" + _tag + "] " + _text);
        }
    }

    /// <summary>No language tables in this stand-in: a key is given back as it is.</summary>
    public static class CTranslate
    {
        public static string translate(string _key)
        {
            return _key;
        }
    }

    /// <summary>One line of a CQuadListe.</summary>
    public class CListeDataItem
    {
        public string myText1 = "";
        public string myText2 = "";
        public string myIcon = "";
    }

    /// <summary>The client's environment: its main canvas, the user data store and the tag bus.</summary>
    public class CQuadEnvironment
    {
        public delegate void DelegateOnTagChanged(int _koId, double _numValue, string _textValue);

        public static CQuadEnvironment _item = new CQuadEnvironment();

        public Canvas mainCanvas;

        /// <summary>Folder of the saved user data, one file per quad id.</summary>
        public string userDefFolder = Directory.GetCurrentDirectory();

        private Dictionary<int, List<DelegateOnTagChanged>> myTags = new Dictionary<int, List<DelegateOnTagChanged>>();

        public string userDefFile(int _quadId)
        {
            return Path.Combine(userDefFolder, "userdef_" + _quadId.ToString() + ".xml");
        }

        /// <summary>Keeps the quad's user data; the host hands it back through onUserDefData.</summary>
        public void uploadUserDef(int _quadId, byte[] _data)
        {
            File.WriteAllBytes(userDefFile(_quadId), _data);
        }

        public void registerTag(int _koId, DelegateOnTagChanged _callback)
        {
            if (!myTags.ContainsKey(_koId))
                myTags[_koId] = new List<DelegateOnTagChanged>();
            myTags[_koId].Add(_callback);
        }

        /// <summary>Sets a tag's text on the client's bus: logged, and passed to whoever registered it.</summary>
        public void writeTagText(int _koId, string _text)
        {
            CLog.logInfo("tag", _koId.ToString() + " = " + _text);
            double num = 0;
            double.TryParse(_text, NumberStyles.Float, CultureInfo.InvariantCulture, out num);
            if (myTags.ContainsKey(_koId))
                foreach (DelegateOnTagChanged cb in myTags[_koId])
                    cb(_koId, num, _text);
        }

        public void sendBroadcast(string _msg, string _value)
        {
            CLog.logInfo("broadcast", _msg + " = " + _value);
        }
    }

    /// <summary>The client's on-screen keyboard; here the system keyboard types into the focused field.</summary>
    public class CTastatur
    {
        public static CTastatur _item = new CTastatur();

        public bool isShown = false;

        public void show()
        {
            isShown = true;
        }

        public void hide()
        {
            isShown = false;
        }

        public CAlphaPopupField _focus
        {
            set
            {
                if (value != null)
                    value.focusInput();
            }
        }
    }
}

namespace hs_client_framework.UI
{
    /// <summary>What the client calls on every quad, in this order: init, onDesignData, onProjectData,
    /// onUserDefData, run, show; later clear, onSetConfigState, onBroadcast, onAbortAction,
    /// onHaltPlugin, OnCultureChanged.</summary>
    public interface ILocalizableQuadContent
    {
        int _id { get; set; }
        string _title { get; set; }
        void init(int _id, string _titel);
        void onDesignData(byte[] _data);
        void onProjectData(byte[] _data);
        void onUserDefData(byte[] _data);
        void run(Canvas _display);
        void show(int _pos);
        void clear();
        void onBroadcast(string _msg, string _value);
        void onAbortAction();
        void onHaltPlugin();
        void onSetConfigState(bool _state);
        void OnCultureChanged(Selsatia.Common.L10N.CultureEventArgs args);
    }
}

namespace Selsatia.Common.L10N
{
    public interface ILocalizable
    {
        void Localize();
    }

    /// <summary>Sent to the quads when the client's language changes.</summary>
    public class CultureEventArgs : EventArgs
    {
    }
}

namespace QC.Common
{
    /// <summary>Repeat states of a player; the plug-in's players count 0 off, 1 all, 2 one.</summary>
    public static class REPEAT_STATE
    {
        public const int REPEAT_ONE = 2;
    }
}
