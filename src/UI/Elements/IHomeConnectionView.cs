using Libraries.TelmeZaAlgorithms;

namespace UI.Elements
{
    /// <summary>
    /// Интерфейс для отображения моделей подключения.
    /// Позволяет Presenter выбирать подходящую модель отображения.
    /// </summary>
    public interface IHomeConnectionView
    {
        /// <summary>
        /// message is optional and defaults to empty.
        /// </summary>
        void SetStatus(HomeUI.Status status, string message = "");
        /// <summary>
        /// address identifies the device found for the given device type.
        /// </summary>
        void AddDevice(VlDeviceType deviceType, string address);
    }
}
