/*
 * Exception carrying data-annotation validation results; the DB helpers report its count and first
 * entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DBHelper
{
    /// <summary>
    /// 验证EntityFramework的实体类中的数据
    /// </summary>
    public class EntityValidationException : Exception
    {
        public List<ValidationResult> EntityValidationErrors = new List<ValidationResult>();
    }
}
