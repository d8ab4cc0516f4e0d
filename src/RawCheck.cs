using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.CydeVel
{
    public class Partner
    {
        public int id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
    }

    /// <summary>
    /// Check exchanged with the loyalty service. Field names match the JSON keys, so renaming a
    /// field breaks serialization.
    /// </summary>
    public class RawCheck
    {
        public String id { get; set; }
        public String originalId { get; set; }
        public String merchantId { get; set; }
        public String date { get; set; }
        public String number { get; set; }
        public String pos { get; set; }
        public String cardNumber { get; set; }
        public String phoneNumber { get; set; }
        public String discountCard { get; set; }
        public int? chType { get; set; }
        /// <summary>
        /// Money values here are kept as strings with '.' as the separator. Readers must convert
        /// the separator before parsing.
        /// </summary>
        public String total { get; set; }
        public List<Item> items { get; set; }
        public List<Action> actions { get; set; }
        public RawCheckAwards awards { get; set; }
        /// <summary>
        /// Filled by Pay just before PaymentTry. The shown code does not set it anywhere else.
        /// </summary>
        public RawCheckUserdAwards usedAwards { get; set; }
        public List<Result> results { get; set; }
        public Client client { get; set; }
        public List<Result> extensions { get; set; }
        public string spMark { get; set; }
    }

    /// <summary>
    /// Скидка/бонусы к оплате
    /// </summary>
    public class RawCheckAwards
    {
        /// <summary>
        /// Предоставляемая скидка
        /// </summary>
        public string discount { get; set; }

        /// <summary>
        /// Предоставляемая бонусов
        /// </summary>
        public decimal? awardBonus { get; set; }

        /// <summary>
        /// Предоставляемая бонусов в денегах
        /// </summary>
        public string awardBonusInCurrency { get; set; }

        /// <summary>
        /// Разрешено бонусов к списанию
        /// </summary>
        public decimal? allowBonus { get; set; }

        /// <summary>
        /// Бонусов к списанию в денегах
        /// </summary>
        public string allowBonusInCurrency { get; set; }

        /// <summary>
        /// Бонусы для МДЭ
        /// </summary>
        public decimal? bonusMDE { get; set; }

        /// <summary>
        /// Среднемагазинное соотношение бонуса к денежному эквиваленту
        /// </summary>
        public decimal? bonusToCurrencyRatio { get; set; }

        /// <summary>
        /// Доступная скидка на сдачу
        /// </summary>
        public string discountOnChange { get; set; }

        /// <summary>
        /// Максимальный остаток на счете в бонусах
        /// </summary>
        public decimal? maxAvailableRestOnAccountInBonus { get; set; }

        /// <summary>
        /// Максимальный остаток на счете в деньгах
        /// </summary>
        public string maxAvailableRestOnAccountInCurrency { get; set; }

        /// <summary>
        /// Кокпоны к выдаче
        /// </summary>
        public List<RawCheckCoupon> coupons { get; set; }

        /// <summary>
        /// Доступные подарки
        /// </summary>
        public List<RawGiftList> giftList { get; set; }
    }

    /// <summary>
    /// Состав чека – карточки, позиции чека, платежи.
    /// При согласовании могут добавляться ответные части карточек.
    /// </summary>
    public class Action
    {
        /// <summary>
        /// Идентификатор карточки
        /// </summary>
        public int id { get; set; }

        /// <summary>
        /// Тип карточки: input, select, print, notify, present
        /// </summary>
        public string kind { get; set; }

        /// <summary>
        /// Подтип карточки: при kind==input : enterCoupon – ввод номера купона, enterCard – ввод
        /// номера карты клиента, enterMerchant – ввод мерчанта источника продажи, authorization –
        /// запрос авторизации; при kind==select : displayCoupons – выбор предоставляемых купонов,
        /// giftList – выбор подарка, conflictPlugins – уведомление о конфликте с другим плагином; при
        ///otherwise – не указывается
        /// </summary>
        public string reason { get; set; }

        /// <summary>
        /// Card text for the cashier.
        /// </summary>
        public string description { get; set; }
        /// <summary>
        /// Values entered or selected on the card.
        /// </summary>
        public List<ActionValue> values { get; set; }
        /// <summary>
        /// Items offered for selection when kind is select.
        /// </summary>
        public List<ActionItem> items { get; set; }
    }

    /// <summary>
    /// Элемент списка выбора
    /// </summary>
    public class ActionItem
    {
        /// <summary>
        /// Идентификатор элемента
        /// </summary>
        public int id { get; set; }

        /// <summary>
        /// Плагин источник запроса
        /// </summary>
        public string plugin { get; set; }

        /// <summary>
        /// Код
        /// </summary>
        public string value { get; set; }
        /// <summary>
        /// Описание, outdated
        /// </summary>
        public string description { get; set; }

        /// <summary>
        /// Занчения купона
        /// </summary>
        public Details details { get; set; }
        /// <summary>
        /// Элемент выбран, у всех изначально false
        /// </summary>
        public bool selected { get; set; }

        /// <summary>
        /// Если пользователь выбрал элемент, отображается это сообщение
        /// </summary>
        public Description success { get; set; }

        /// <summary>
        /// Если произошла ошибка, отображается это сообщение
        /// </summary>
        public Description error { get; set; }
    }
    /// <summary>
    /// Детали купонов
    /// </summary>
    public class Details
    {
        /// <summary>
        /// Coupon identifier.
        /// </summary>
        public int couponId { get; set; }
        /// <summary>
        /// Идентификатор механики купонов
        /// </summary>
        public int couponRuleId { get; set; }
        /// <summary>
        /// Код купона
        /// </summary>
        public string barcode { get; set; }
        /// <summary>
        /// Имя купона
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// Сообщение на кассе
        /// </summary>
        public string text { get; set; }
        /// <summary>
        /// Выгоды механики
        /// </summary>
        public RawCheckAwards awards { get; set; }
        /// <summary>
        /// Время начала действия
        /// </summary>
        public string from { get; set; }
        /// <summary>
        /// Время окончания действия
        /// </summary>
        public string till { get; set; }
    }

    /// <summary>
    /// Значения карточки: для kind==input – значение вводимого поля ввода, для kind==select –
    /// массив выбираемых значений
    /// </summary>
    public class ActionValue
    {
        /// <summary>
        /// Внутренний идентификатор выбранного значения
        /// </summary>
        public int id { get; set; }

        /// <summary>
        /// Код в виде строки
        /// </summary>
        public string value { get; set; }
    }

    /// <summary>
    /// Описание
    /// </summary>
    public class Description
    {
        /// <summary>
        /// Описание с ответом плагина
        /// </summary>
        public string description { get; set; }
    }

    /// <summary>
    /// Купоны
    /// </summary>
    public class RawCheckCoupon
    {
        /// <summary>
        /// Код купона
        /// </summary>
        public int? id { get; set; }

        /// <summary>
        /// Внутренний идентификатор механики
        /// </summary>
        public int? mechanicId { get; set; }

        /// <summary>
        /// Kept as sent by the service. The shown code does not read it.
        /// </summary>
        public string ctype { get; set; }

        /// <summary>
        /// Kept as sent by the service. The shown code does not read it.
        /// </summary>
        public string ckind { get; set; }
        /// <summary>
        /// Код для награждения
        /// </summary>
        public string barcode { get; set; }

        /// <summary>
        /// Имя
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Описание
        /// </summary>
        public string desc { get; set; }

        /// <summary>
        /// Детали
        /// </summary>
        public string details { get; set; }

        /// <summary>
        /// Дата Начала действия
        /// </summary>
        public DateTime from { get; set; }

        /// <summary>
        /// Дата окончания действия
        /// </summary>
        public DateTime till { get; set; }

        /// <summary>
        /// Скидка и выдаваемые бонусы для механики купонов
        /// </summary>
        public List<CouponDescription> awards { get; set; }

        /// <summary>
        /// Coupon rule id, as in Details.couponRuleId.
        /// </summary>
        public int couponRuleId { get; set; }
    }

    /// <summary>
    /// Выгоды для механики
    /// </summary>
    public class CouponDescription
    {
        /// <summary>
        /// Заголовок на кассе
        /// </summary>
        public string title { get; set; }

        /// <summary>
        /// Описание
        /// </summary>
        public string text { get; set; }
    }

    /// <summary>
    /// Скидка кампании в чеке
    /// </summary>
    public class Result
    {
        public Campaign campaign { get; set; }
        /// <summary>
        /// Sent with '.' as the separator, as RawCheck.total.
        /// </summary>
        public string discount { get; set; }
    }

    /// <summary>
    /// Скидка/бонусы к оплате по позиции
    /// </summary>
    public class RawItemAward
    {
        public string discount { get; set; }
        public string allowBonusInCurrency { get; set; }
    }

    /// <summary>
    /// Использованные при оплате скидка, бонусы и подарки
    /// </summary>
    public class RawCheckUserdAwards
    {
        public decimal? usedBonusInCurrency { get; set; }
        public decimal? usedDiscount { get; set; }
        public List<RawGift> usedGiftList { get; set; }
    }

    /// <summary>
    /// Подарки кампании на выбор
    /// </summary>
    public class RawGiftList
    {
        public int? campaignId { get; set; }
        public int? listId { get; set; }
        public List<RawGiftSku> skuList { get; set; }
    }

    public class RawGiftSku
    {
        public string sku { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// Подарок, добавленный в заказ
    /// </summary>
    public class RawGift
    {
        public int? campaignId { get; set; }
        public int? listId { get; set; }
        public int? quantity { get; set; }
        public string sku { get; set; }
        public string name { get; set; }
    }
}

namespace Resto.Front.Api.CydeVel.LoyaClasses
{
    /// <summary>
    /// Body of the back office login.
    /// </summary>
    public class LoyaLogin
    {
        public string apikey { get; set; }
        public string email { get; set; }
        public string password { get; set; }
    }
}
