/*
 * Finds a registered S7PlcCtrl by PLC name by resolving every registered controller and taking the
 * first match, so with duplicate names the first one registered wins; no match throws.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace FenbeRen.Sharp7.Options
{
    public class S7PlcMgr
    {
        private readonly IServiceProvider _sp;

        public S7PlcMgr(IServiceProvider sp)
        {
            this._sp = sp;
        }

        public virtual S7PlcCtrl GetPlcCtrl(string name)
        {
            var item = _sp.GetServices<S7PlcCtrl>().FirstOrDefault(c => c.PlcName == name);
            if (item is null)
            {
                throw new Exception("没有找到Name=" + name + "的PlcCtrl! 是否忘记注册？");
            }

            return item;
        }
    }
}
