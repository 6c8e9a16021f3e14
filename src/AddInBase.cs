using System;

namespace CalriMex
{
    /// <summary>
    /// Базовый класс внешней компоненты: 1С:Предприятие вызывает IInitDone первым,
    /// до методов драйвера.
    /// </summary>
    public class AddInBase : IInitDone
    {
        /// <summary>
        /// Объект соединения, переданный 1С:Предприятием при инициализации
        /// </summary>
        protected Object Connection { get; private set; }

        public void Init(Object connection)
        {
            Connection = connection;
        }

        public void Done()
        {
            Connection = null;
        }

        public void GetInfo(ref Object[] info)
        {
            //версия компоненты
            info = new Object[] { 2000 };
        }
    }
}
