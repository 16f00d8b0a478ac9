/*
 * Collects Action delegates and runs them in the order they were added. Run keeps the list, so a
 * second call runs every action again, and an exception from one action stops the rest.
 */
using System;
using System.Collections;
namespace Torromex.Models
{
    public class Defer
    {
        ArrayList m_list = new ArrayList();

        ///
        /// 默认构造
        ///
        public Defer()
        {
        }

        ///
        /// 构造，加入一个委托
        ///
        public Defer(Action action)
        {
            Add(action);
        }

        ///
        /// 加入一个方法
        ///
        public void Add(Action action)
        {
            m_list.Add(action);
        }

        ///
        /// 执行所有的方法，执行顺序和添加顺序相同
        ///
        public void Run()
        {
            foreach (object action in m_list)
            {
                (action as Action).Invoke();
            }
        }
    }
}
