using System;
using UnityEngine;
using UnityEngine.InputSystem;
using System.IO;

public class ScreenshotCapture : MonoBehaviour
{
    [Header("Screenshot Settings")]
    [SerializeField] private KeyCode screenshotKey = KeyCode.O;
    [SerializeField] private string folderName = "Screenshots";
    [SerializeField] private int superSize = 2;

    private string screenshotPath;

    private void Start()
    {
        // Создаем папку для скриншотов
        screenshotPath = Path.Combine(Application.dataPath, folderName);
        if (!Directory.Exists(screenshotPath))
        {
            Directory.CreateDirectory(screenshotPath);
        }
    }

    private void Update()
    {
        // Проверяем нажатие клавиши с использованием нового Input System
        if (Keyboard.current != null && Enum.TryParse<Key>(screenshotKey.ToString(), out var key))
        {
            if (Keyboard.current[key].wasPressedThisFrame)
            {
                TakeScreenshot();
            }
        }
    }

    private void TakeScreenshot()
    {
        // Генерируем имя файла (просто последовательный номер)
        int screenshotCount = 0;
        string[] existingFiles = Directory.GetFiles(screenshotPath, "*.png");

        if (existingFiles.Length > 0)
        {
            // Просто берем количество файлов
            screenshotCount = existingFiles.Length;
        }

        string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        string fileName = $"{screenshotCount}_Screenshot_{timestamp}.png";
        string fullPath = Path.Combine(screenshotPath, fileName);

        // Делаем скриншот с указанным увеличением
        ScreenCapture.CaptureScreenshot(fullPath, superSize);

        Debug.Log($"Скриншот сохранен: {fullPath}");

        StartCoroutine(ShowScreenshotNotification());
    }

    private System.Collections.IEnumerator ShowScreenshotNotification()
    {
        // Простое уведомление о том, что скриншот сохранен
        Debug.Log("📸 Скриншот сделан!");
        yield return new WaitForSeconds(2f);
    }

    // Метод для вызова скриншота из других скриптов
    public void TakeScreenshotPublic()
    {
        TakeScreenshot();
    }

    // Метод для настройки клавиши из других скриптов
    public void SetScreenshotKey(KeyCode newKey)
    {
        screenshotKey = newKey;
    }

    // Для отладки - открывает папку из контекстного меню в Inspector
    [ContextMenu("Открыть папку скриншотов")]
    public void OpenScreenshotFolder()
    {
        #if UNITY_EDITOR
        UnityEditor.EditorUtility.RevealInFinder(screenshotPath);
        #endif
    }
}
