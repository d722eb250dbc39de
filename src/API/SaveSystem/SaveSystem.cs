/*
 * Stores objects as JSON text files under the application's persistent data path. Ordinary saves
 * go to a Data folder through Unity's JsonUtility, and language templates go to an I18N folder
 * through Newtonsoft. Initialize must run before the first write so that both folders exist.
 */
using System.IO;
using UnityEngine;
using Newtonsoft.Json;
using API.SaveSystem;
using Cysharp.Threading.Tasks;
using Libraries;
using OneOf.Types;


namespace API.SaveSystem
{
    public static class SaveSystem
    {
        /// <summary>
        /// Each file path is folder + name + ".txt"; for example, the name "settings" gives
        /// Data/settings.txt.
        /// </summary>
        private static readonly string SAVE_FOLDER = Application.persistentDataPath + "/Data/";
        private static readonly string I18N_FOLDER = Application.persistentDataPath + "/I18N/";

        private static bool _isInitialized;

        public static void Initialize()
        {
            // The flag makes later calls skip the directory checks.
            if(_isInitialized)
                return;

            if (!Directory.Exists(SAVE_FOLDER))
            {
                Directory.CreateDirectory(SAVE_FOLDER);
            }

            if (!Directory.Exists(I18N_FOLDER))
            {
                Directory.CreateDirectory(I18N_FOLDER);
            }

            _isInitialized = true;
        }
        
        public static void Save<T>(T saveObj, string name)
        {
            string json = JsonUtility.ToJson(saveObj);

            File.WriteAllText(SAVE_FOLDER + name + ".txt", json);
        }

        public static async UniTask SaveAsync<T>(T saveObj, string name)
        {
                        // Pretty-printed, unlike the synchronous Save; JsonUtility reads both
                        // forms the same way.
                        string json = JsonUtility.ToJson(saveObj, true);

            await File.WriteAllTextAsync(SAVE_FOLDER + name + ".txt", json);
        }

        public static VLOption<T> Load<T>(string name)
        {
            var path = SAVE_FOLDER + name + ".txt";

            // A missing file gives None; an existing file is deserialized as T.
            if (!File.Exists(path)) return new None();

            return JsonUtility.FromJson<T>(File.ReadAllText(path));
        }

        public static void SaveLanguageFileTemplate<T>(T localization, string name)
        {
            string json = JsonConvert.SerializeObject(localization);

            File.WriteAllText(I18N_FOLDER + name + ".txt", json);
        }

        public static void ClearAllData()
        {
            // Deletes and recreates the data folder only when it already exists. The I18N folder
            // is left untouched.
            if(Directory.Exists(SAVE_FOLDER))
            {
                Directory.Delete(SAVE_FOLDER, true);
                Directory.CreateDirectory(SAVE_FOLDER);
            }
        }
    }
}
